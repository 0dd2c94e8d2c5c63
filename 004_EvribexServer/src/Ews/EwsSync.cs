using System.Xml.Linq;
using Evribex.Protocols.Ews;

namespace Evribex.Server.Ews;

public static class EwsSync
{
    private const string DeviceId = "ews";
    /// <summary>
    /// Local aliases of EwsXml's namespaces, so element names stay identical.
    /// </summary>
    private static readonly XNamespace T = EwsXml.T;
    private static readonly XNamespace M = EwsXml.M;
}
