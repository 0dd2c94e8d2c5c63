namespace Evribex.Server.Mapi.Emsmdb;

/// <summary>RopModifyRules row flags ([MS-OXORULE] 2.2.1): what one rule row does.</summary>
internal static class ModifyRowsFlags
{
    public const byte Add = 0x01;
    public const byte Modify = 0x02;
    public const byte Remove = 0x04;
}

/// <summary>RopModifyRules ModifyRulesFlags: Replace drops every rule before the rows apply.</summary>
internal static class RuleModifyFlags
{
    public const byte Replace = 0x01;
}

/// <summary>RopLogon LogonFlags: Private selects the mailbox store instead of public folders.</summary>
internal static class LogonFlags
{
    public const byte Private = 0x01;
}

/// <summary>RopSynchronizationConfigure SynchronizationType.</summary>
internal static class SynchronizationType
{
    public const byte Content = 0x01;
    public const byte Hierarchy = 0x02;
}
