using System.Xml.Linq;
using Evribex.Security;
using Evribex.Protocols.Ews;
using static Evribex.Protocols.Ews.EwsXml;

namespace Evribex.Server.Ews;

/// <summary>EWS SOAP plumbing: per-version Exchange build numbers composed into <c>ServerVersionInfo</c>, the
/// <c>{Op}Response</c>/<c>{Op}ResponseMessage</c> envelope shapes, and the SOAP-1.1 fault envelope. Kept
/// framework-neutral so it is unit-testable without a host. Built on <see cref="Evribex.Protocols.Ews.EwsXml"/>
/// (shared namespaces, sanitizing).</summary>
public static class EwsSoap
{
    /// <summary>Reported Exchange version and build: 2007 SP1 8.3.83.6; 2010 SP2 14.3.123.4; 2013 SP1 15.0.847.32; 2016 15.1.2507.6.</summary>
    public sealed record ServerVersion(string Version, int Major, int Minor, int MajorBuild, int MinorBuild);

    /// <summary>Maps the configured version name to its build numbers; unknown names fall back to Exchange 2010 SP2.</summary>
    public static ServerVersion VersionFor(string configured) => configured switch
    {
        "Exchange2007_SP1" => new ServerVersion("Exchange2007_SP1", 8, 3, 83, 6),
        "Exchange2013_SP1" => new ServerVersion("Exchange2013_SP1", 15, 0, 847, 32),
        "Exchange2016" => new ServerVersion("Exchange2016", 15, 1, 2507, 6),
        _ => new ServerVersion("Exchange2010_SP2", 14, 3, 123, 4),
    };

    // SOAP envelope / the types (t) and messages (m) namespaces.
    private static readonly XNamespace S = Evribex.Protocols.Ews.EwsXml.Soap;
    /// <summary>
    /// The types namespace serves three roles here. It holds ServerVersionInfo in the header, is
    /// declared as the t prefix on the header element and on Body, and is bound to the a prefix
    /// inside a fault. The fault's "a:" + code text relies on that a binding to resolve as a
    /// qualified name, so changing T also changes what every fault code points to.
    /// </summary>
    private static readonly XNamespace T = Evribex.Protocols.Ews.EwsXml.T;
    /// <summary>
    /// The messages namespace holds each {Op}Response, ResponseMessages and {Op}ResponseMessage
    /// element, plus the MessageText, ResponseCode and DescriptiveLinkKey children. Body declares
    /// it once as the m prefix, so nested elements in the body can be written as m:… without their
    /// own declaration. The operation name becomes part of the element name, so "GetItem" yields
    /// m:GetItemResponse wrapping m:GetItemResponseMessage items. Callers must pass the bare
    /// operation name with no suffix.
    /// </summary>
    private static readonly XNamespace M = Evribex.Protocols.Ews.EwsXml.M;

    /// <summary>The SOAP envelope with ServerVersionInfo; body content goes into <paramref name="body"/>.</summary>
    public static XDocument Envelope(ServerVersion version, XElement body) =>
        new(new XDeclaration("1.0", "utf-8", null),
            new XElement(S + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
                new XElement(S + "Header",
                    new XElement(T + "ServerVersionInfo",
                        new XAttribute("MajorVersion", version.Major), new XAttribute("MinorVersion", version.Minor),
                        new XAttribute("MajorBuildNumber", version.MajorBuild), new XAttribute("MinorBuildNumber", version.MinorBuild),
                        new XAttribute("Version", version.Version),
                        new XAttribute(XNamespace.Xmlns + "t", T.NamespaceName))),
                new XElement(S + "Body",
                    new XAttribute(XNamespace.Xmlns + "m", M.NamespaceName),
                    new XAttribute(XNamespace.Xmlns + "t", T.NamespaceName), body)));

    /// <summary>The {Op}Response wrapping the per-item {Op}ResponseMessages.</summary>
    public static XElement Response(string operation, params IEnumerable<XElement> messages) =>
        new(M + operation + "Response", new XElement(M + "ResponseMessages", messages));

    /// <summary>Success item ({Op}ResponseMessage ResponseClass=Success).</summary>
    public static XElement Success(string operation, params object[] content) =>
        new(M + operation + "ResponseMessage",
            new XAttribute("ResponseClass", "Success"), new XElement(M + "ResponseCode", "NoError"), content);

    /// <summary>Error item (ResponseClass=Error) with code + MessageText, ahead of the operation's own content.</summary>
    public static XElement Error(string operation, string code, string message, params object[] content) =>
        new(M + operation + "ResponseMessage",
            new XAttribute("ResponseClass", "Error"), new XElement(M + "MessageText", EwsXml.Sanitize(message)),
            new XElement(M + "ResponseCode", code), new XElement(M + "DescriptiveLinkKey", "0"), content);

    /// <summary>Warning item (ResponseClass=Warning) with code + MessageText.</summary>
    public static XElement Warning(string operation, string code, string message, params object[] content) =>
        new(M + operation + "ResponseMessage",
            new XAttribute("ResponseClass", "Warning"), new XElement(M + "MessageText", EwsXml.Sanitize(message)),
            new XElement(M + "ResponseCode", code), new XElement(M + "DescriptiveLinkKey", "0"), content);

    /// <summary>Error item built from an <see cref="EwsError"/>.</summary>
    public static XElement FromError(string operation, EwsError e) => Error(operation, e.Code, e.Message);

    /// <summary>SOAP-1.1 fault envelope for envelope-level failures.</summary>
    public static XDocument Fault(string code, string message) =>
        new(new XDeclaration("1.0", "utf-8", null),
            new XElement(S + "Envelope",
                new XAttribute(XNamespace.Xmlns + "s", S.NamespaceName),
                new XElement(S + "Body",
                    new XElement(S + "Fault",
                        new XElement("faultcode", new XAttribute(XNamespace.Xmlns + "a", T.NamespaceName), "a:" + code),
                        new XElement("faultstring", new XAttribute(System.Xml.Linq.XNamespace.Xml + "lang", "en-US"), EwsXml.Sanitize(message)),
                        new XElement("detail", new XElement(T + "ResponseCode", code), new XElement(T + "Message", EwsXml.Sanitize(message)))))));
}
