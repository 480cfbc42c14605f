// Test helper: signs manifests with the test certificate (tests/004_OSRIUtils/data/test_signing.pfx,
// password "test") and makes UpdateChecker trust it.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using utilities;

public static class TestSigning
{
    static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "004_OSRIUtils", "data");
    static readonly X509Certificate2 Signer = new X509Certificate2(Path.Combine(DataFolder, "test_signing.pfx"), "test", X509KeyStorageFlags.Exportable);

    /// <summary>Points MANIFEST_TRUST_CERT at the test certificate, so that what SignManifest writes verifies.</summary>
    public static void TrustTestCertificate()
    {
        Environment.SetEnvironmentVariable(UpdateChecker.TrustedCertificateSetting, Path.Combine(DataFolder, "test_signing.cer"));
    }

    /// <summary>Writes contentXml to outPath as an enveloping signature: root ds:Signature whose SignedInfo references
    /// "#content", the Id of the ds:Object holding the content (unqualified content elements are in the ds namespace).</summary>
    public static void SignManifest(string contentXml, string outPath)
    {
        XmlDocument doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<Signature xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\"><Object Id=\"content\">" + contentXml + "</Object></Signature>");
        SignedXml signed = new SignedXml(doc) { SigningKey = Signer.PrivateKey };
        signed.AddReference(new Reference("#content"));
        signed.ComputeSignature();
        XmlElement signature = signed.GetXml();
        foreach (string part in new[] { "SignatureValue", "SignedInfo" })
        {
            doc.DocumentElement.PrependChild(doc.ImportNode(signature[part, SignedXml.XmlDsigNamespaceUrl], true));
        }
        doc.Save(outPath);
    }
}
