using Evribex.Core.Diagnostics;

namespace Evribex.Core.Events;

/// <summary>Raised by the <see cref="ExceptionRecorder"/> for every record at Warning or higher.</summary>
public sealed record ServerExceptionRecordedEvent(ExceptionRecord Record) : ServerEvent(Record.TimestampUtc);
