using System.Net;

namespace Evribex.Core.Diagnostics;

/// <summary>
/// Rate-limited recording of connection-limit rejections. One shared implementation for every
/// listener, so each of them throttles its own row without repeating the suppression arithmetic.
/// </summary>
public static class ConnectionRejectLogging
{
    /// <summary>
    /// Records one <c>connection_limit_rejected</c> row per address per
    /// <see cref="ConnectionRejectThrottle.Window"/>. In a storm the rows are absorbed until the
    /// window reopens and the message says how many were absorbed in the meantime, so the table
    /// stays readable.
    /// </summary>
    public static void RecordConnectionLimitRejected(
        this IExceptionRecorder recorder,
        ConnectionRejectThrottle throttle,
        string protocol,
        string source,
        string operation,
        IPAddress remoteIp)
    {
        var remoteIpText = remoteIp.ToString();
        // Operation and address together form the key, so one address is throttled separately per
        // operation.
        if (!throttle.ShouldReport(operation + "|" + remoteIpText, out var suppressed))
            return;

        var message = $"Rejected {protocol} connection from {remoteIpText}: concurrent connection limit exceeded.";
        // The extra sentence appears only after a window actually absorbed rejections.
        if (suppressed > 0)
        {
            message += $" {suppressed} further rejections from this address since the previous entry were not logged individually.";
        }

        // The message travels as an exception so it uses the recorder's existing row format, at
        // warning severity.
        recorder.Record(
            new InvalidOperationException(message),
            source,
            operation,
            ExceptionSeverity.Warning,
            remoteIpText);
    }
}
