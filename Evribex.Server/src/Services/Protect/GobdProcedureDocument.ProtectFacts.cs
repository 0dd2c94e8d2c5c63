/*
 * Declares a positional record that gathers config backup settings and versions, verification
 * results, audit evidence, capabilities and data backup information into one value, with no checks
 * or logic of its own.
 */
using Evribex.Server.Services.ConfigAsCode;
using Evribex.Server.Services.ConfigBackup;

namespace Evribex.Server.Services.Protect;

public static class GobdProcedureDocument
{
    public sealed record ProtectFacts(ConfigBackupSettings Backup,
        IReadOnlyList<ConfigBackupVersion> Versions, string VerificationStatus,
        int ChecksPassed, DateTimeOffset? ObjectWrittenAt, IReadOnlyList<ConfigAuditEntry> Evidence,
        int ConfigAuditVerificationFailures, IReadOnlyList<string> Capabilities,
        DataBackupDocumentationInfo DataBackup,
        bool SinceBootstrap);
}
