// Test helper shared by the parts' tests: signs manifests the way utilities.UpdateChecker checks them
// (enveloping XML-DSig: root ds:Signature, SignedInfo references "#<Id>" of the ds:Object holding the
// content), with a test certificate made at run time that TrustTestCertificate names in MANIFEST_TRUST_CERT.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

public static class TestSigning
{
    private static readonly object _lock = new object();
    private static X509Certificate2 _certificate;
    private static RSA _key;
    private static string _cerPath;

    /// <summary>Makes utilities.UpdateChecker trust the test certificate (env MANIFEST_TRUST_CERT).</summary>
    public static void TrustTestCertificate()
    {
        Certificate();
        Environment.SetEnvironmentVariable(utilities.UpdateChecker.TrustedCertificateSetting, _cerPath);
    }

    /// <summary>Writes contentXml, signed, as the ds:Object (Id "WindowsManifest") of an enveloping signature.</summary>
    public static void SignManifest(string contentXml, string outPath)
    {
        const string id = "WindowsManifest";
        XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
        doc.LoadXml("<Signature xmlns=\"" + SignedXml.XmlDsigNamespaceUrl + "\"><Object Id=\"" + id + "\">" + contentXml + "</Object></Signature>");
        X509Certificate2 certificate = Certificate();
        SignedXml signedXml = new SignedXml(doc) { SigningKey = _key };
        signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        signedXml.AddReference(new Reference("#" + id) { DigestMethod = SignedXml.XmlDsigSHA256Url });
        signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
        signedXml.ComputeSignature();

        XmlNode signature = doc.ImportNode(signedXml.GetXml(), true);
        signature.AppendChild(doc.DocumentElement.LastChild);
        doc.ReplaceChild(signature, doc.DocumentElement);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath)));
        doc.Save(outPath);
    }

    private static X509Certificate2 Certificate()
    {
        lock (_lock)
        {
            if (_certificate == null)
            {
                // Mono has no CertificateRequest: the self-signed X.509 v1 certificate is DER-encoded here.
                _key = RSA.Create();
                _key.KeySize = 2048;
                RSAParameters pub = _key.ExportParameters(false);
                byte[] algorithm = Der(0x30, Oid("2A864886F70D01010B"), new byte[] { 0x05, 0x00 });
                byte[] name = Der(0x30, Der(0x31, Der(0x30, Oid("550403"), Der(0x0C, Encoding.UTF8.GetBytes("Manifest Test Signer")))));
                byte[] validity = Der(0x30, Time(DateTime.UtcNow.AddDays(-1)), Time(DateTime.UtcNow.AddYears(1)));
                byte[] publicKey = Der(0x30, Der(0x30, Oid("2A864886F70D010101"), new byte[] { 0x05, 0x00 }),
                    Der(0x03, new byte[] { 0 }, Der(0x30, Integer(pub.Modulus), Integer(pub.Exponent))));
                byte[] tbs = Der(0x30, Integer(new byte[] { 1 }), algorithm, name, validity, name, publicKey);
                byte[] signature = _key.SignData(tbs, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                _certificate = new X509Certificate2(Der(0x30, tbs, algorithm, Der(0x03, new byte[] { 0 }, signature)));
                _cerPath = Path.Combine(Path.GetTempPath(), "manifest-test-signer-" + System.Diagnostics.Process.GetCurrentProcess().Id + ".cer");
                File.WriteAllBytes(_cerPath, _certificate.Export(X509ContentType.Cert));
            }
            return _certificate;
        }
    }

    private static byte[] Der(byte tag, params byte[][] parts)
    {
        byte[] body = parts.SelectMany(p => p).ToArray();
        List<byte> result = new List<byte>() { tag };
        if (body.Length < 0x80)
        {
            result.Add((byte)body.Length);
        }
        else
        {
            byte[] length = BitConverter.GetBytes(body.Length).Reverse().SkipWhile(b => b == 0).ToArray();
            result.Add((byte)(0x80 | length.Length));
            result.AddRange(length);
        }
        result.AddRange(body);
        return result.ToArray();
    }

    private static byte[] Integer(byte[] value)
    {
        return Der(0x02, (value[0] & 0x80) != 0 ? new byte[] { 0 } : new byte[0], value);
    }

    private static byte[] Oid(string hex)
    {
        return Der(0x06, Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray());
    }

    private static byte[] Time(DateTime utc)
    {
        return Der(0x17, Encoding.ASCII.GetBytes(utc.ToString("yyMMddHHmmss") + "Z"));
    }
}
