using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;
using Evribex.Protocols.ActiveSync;

namespace Evribex.Server.Endpoints;

public static partial class ExchangeActiveSyncEndpoints
{
    /// <summary>Policy key handed out in the first Provision round (MS-ASPROV 3.1.5.1); the device acknowledges it.</summary>
    private const string TemporaryPolicyKey = "1000000001";

    /// <summary>Policy key issued once the device acknowledged the policy; commands carry it from then on.</summary>
    private const string FinalPolicyKey = "1000000002";

    /// <summary>
    /// Two-phase Provision (MS-ASPROV): a request without a policy key gets the policy document and
    /// the temporary key; the acknowledgement (the request carrying a key) gets the final key. A
    /// DeviceInformation block sent along is acknowledged with Status 1.
    /// </summary>
    private static XDocument HandleProvision(XDocument request)
    {
        XNamespace ns = EasWbxmlCodec.NsProvision;
        XNamespace settings = EasWbxmlCodec.NsSettings;
        var policy = request.Descendants().FirstOrDefault(e => e.Name.LocalName == "Policy");
        var policyType = policy?.Elements().FirstOrDefault(e => e.Name.LocalName == "PolicyType")?.Value?.Trim();
        if (string.IsNullOrEmpty(policyType)) policyType = "MS-EAS-Provisioning-WBXML";
        bool acknowledgement = !string.IsNullOrEmpty(policy?.Elements().FirstOrDefault(e => e.Name.LocalName == "PolicyKey")?.Value?.Trim());

        var responsePolicy = new XElement(ns + "Policy",
            new XElement(ns + "PolicyType", policyType),
            new XElement(ns + "Status", "1"),
            new XElement(ns + "PolicyKey", acknowledgement ? FinalPolicyKey : TemporaryPolicyKey));
        if (!acknowledgement)
        {
            // The server sets no device restrictions: no password, attachments and HTML mail allowed.
            responsePolicy.Add(new XElement(ns + "Data",
                new XElement(ns + "EASProvisionDoc",
                    new XElement(ns + "DevicePasswordEnabled", "0"),
                    new XElement(ns + "AttachmentsEnabled", "1"),
                    new XElement(ns + "AllowHTMLEmail", "1"))));
        }

        var root = new XElement(ns + "Provision");
        if (request.Descendants().Any(e => e.Name.LocalName == "DeviceInformation"))
            root.Add(new XElement(settings + "DeviceInformation", new XElement(settings + "Status", "1")));
        root.Add(new XElement(ns + "Status", "1"), new XElement(ns + "Policies", responsePolicy));
        return new XDocument(root);
    }

    /// <summary>
    /// ValidateCert (MS-ASCMD 2.2.1.22): each certificate is chain-checked against the system
    /// trust store, with the sent CertificateChain as extra intermediates and revocation checked
    /// only when CheckCRL is 1. Per certificate: 1 valid, 7 expired, 13 revoked, 4 untrusted
    /// root or incomplete chain, 2 unreadable, 17 any other failure.
    /// </summary>
    private static XDocument HandleValidateCert(XDocument request)
    {
        XNamespace ns = EasWbxmlCodec.NsValidateCert;
        bool checkCrl = request.Descendants().FirstOrDefault(e => e.Name.LocalName == "CheckCRL")?.Value?.Trim() == "1";
        var intermediates = new X509Certificate2Collection();
        foreach (var c in request.Descendants().Where(e => e.Name.LocalName == "CertificateChain")
                     .SelectMany(e => e.Elements().Where(x => x.Name.LocalName == "Certificate")))
        {
            try { intermediates.Add(X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value.Trim()))); }
            catch (Exception ex) when (ex is FormatException or CryptographicException) { }
        }

        var root = new XElement(ns + "ValidateCert", new XElement(ns + "Status", "1"));
        var certificates = request.Descendants()
            .Where(e => e.Name.LocalName == "Certificates")
            .SelectMany(e => e.Elements().Where(x => x.Name.LocalName == "Certificate"));
        foreach (var c in certificates)
        {
            string status;
            try
            {
                using var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c.Value.Trim()));
                using var chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = checkCrl ? X509RevocationMode.Online : X509RevocationMode.NoCheck;
                chain.ChainPolicy.ExtraStore.AddRange(intermediates);
                if (chain.Build(cert)) status = "1";
                else
                {
                    var flags = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (acc, s) => acc | s.Status);
                    status = flags.HasFlag(X509ChainStatusFlags.NotTimeValid) ? "7"
                        : flags.HasFlag(X509ChainStatusFlags.Revoked) ? "13"
                        : flags.HasFlag(X509ChainStatusFlags.UntrustedRoot) || flags.HasFlag(X509ChainStatusFlags.PartialChain) ? "4"
                        : "17";
                }
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException)
            {
                status = "2";
            }
            root.Add(new XElement(ns + "Certificate", new XElement(ns + "Status", status)));
        }
        return new XDocument(root);
    }
}
