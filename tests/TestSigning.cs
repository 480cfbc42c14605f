// Test helper shared by all parts' tests: signs manifests and settings files with the test certificate
// (tests/009_utilities/data/test_signing.pfx, password "test") and makes UpdateChecker trust it.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using utilities;

// Tests share process-wide state (environment settings, Mono's registry, singletons): run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

public static class TestSigning
{
    private static readonly string DataFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "009_utilities", "data");
    public static readonly string CertificateFile = Path.Combine(DataFolder, "test_signing.cer");
    private static readonly X509Certificate2 Signer =
        new X509Certificate2(Path.Combine(DataFolder, "test_signing.pfx"), "test", X509KeyStorageFlags.Exportable);

    /// <summary>Points MANIFEST_TRUST_CERT at the test certificate, so that what SignManifest writes verifies.</summary>
    public static void TrustTestCertificate()
    {
        Environment.SetEnvironmentVariable(UpdateChecker.TrustedCertificateSetting, CertificateFile);
    }

    /// <summary>
    /// Writes contentXml (one or more elements) to outPath as an enveloping signature: root ds:Signature whose
    /// SignedInfo references "#content", the ds:Object holding the content. Unqualified content elements are in
    /// the ds namespace, as in the manifests and settings files the code reads.
    /// </summary>
    public static void SignManifest(string contentXml, string outPath)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml("<Signature xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\"><Object Id=\"content\">" + contentXml + "</Object></Signature>");
        var signed = new SignedXml(doc) { SigningKey = Signer.PrivateKey };
        signed.AddReference(new Reference("#content"));
        signed.ComputeSignature();
        XmlElement signature = signed.GetXml();
        foreach (string part in new[] { "SignatureValue", "SignedInfo" })
        {
            doc.DocumentElement.PrependChild(doc.ImportNode(signature[part, SignedXml.XmlDsigNamespaceUrl], true));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
        doc.Save(outPath);
    }
}
