using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Torritix.Excalibur.NativeWrapper;

namespace utilities
{
    /// <summary>
    /// Checks that manifests and settings files carry a valid enveloping XML signature: the document
    /// root is ds:Signature, and the signed content is its ds:Object, referenced by Id from SignedInfo.
    /// The signature must verify against the trusted certificate (a .cer file) that the environment
    /// setting MANIFEST_TRUST_CERT names; with none set, nothing verifies.
    /// </summary>
    public static class UpdateChecker
    {
        public const string TrustedCertificateSetting = "MANIFEST_TRUST_CERT";

        public static bool verifyManifest(string path)
        {
            return GetSignedManifestContentNode(path) != null;
        }

        /// <summary>The signed ds:Object of the manifest, or null when the file is missing, malformed or not validly signed.</summary>
        public static XmlNode GetSignedManifestContentNode(string path)
        {
            try
            {
                XmlDocument doc = new XmlDocument() { PreserveWhitespace = true };
                doc.Load(path);
                XmlElement signature = doc.DocumentElement;
                if (signature.LocalName != "Signature" || signature.NamespaceURI != SignedXml.XmlDsigNamespaceUrl)
                {
                    Utils.Log.Error("Manifest is not an enveloping signature: " + path);
                    return null;
                }
                XmlElement content = signature.ChildNodes.OfType<XmlElement>()
                    .FirstOrDefault(e => e.LocalName == "Object" && e.NamespaceURI == SignedXml.XmlDsigNamespaceUrl);
                if (content == null)
                {
                    Utils.Log.Error("Manifest has no signed object: " + path);
                    return null;
                }
                if (UpdaterUtils.DoNotCheckManifestSignature(false))
                {
                    Utils.Log.Warning("Manifest signature check is switched off: " + path);
                    return content;
                }
                X509Certificate2 trusted = GetTrustedCertificate();
                if (trusted == null)
                {
                    Utils.Log.Error("No trusted manifest certificate is set; refusing " + path);
                    return null;
                }
                SignedXml signedXml = new SignedXml(doc);
                signedXml.LoadXml(signature);
                string contentRef = "#" + content.GetAttribute("Id");
                if (!signedXml.SignedInfo.References.OfType<Reference>().Any(r => r.Uri == contentRef))
                {
                    Utils.Log.Error("Manifest signature does not cover its object: " + path);
                    return null;
                }
                if (!signedXml.CheckSignature(trusted, true))
                {
                    Utils.Log.Error("Manifest signature is invalid: " + path);
                    return null;
                }
                return content;
            }
            catch (Exception e)
            {
                Utils.Log.Error("Manifest check failed: " + path + ", " + e.Message);
                return null;
            }
        }

        private static X509Certificate2 GetTrustedCertificate()
        {
            string file = Environment.GetEnvironmentVariable(TrustedCertificateSetting);
            return (string.IsNullOrEmpty(file) || !File.Exists(file)) ? null : new X509Certificate2(file);
        }

        /// <summary>Whether this machine's BIOS supports the product (or the debug switch says to skip the check).</summary>
        public static bool isSupported()
        {
            return isExcaliburCapableBIOS() || ExcalDebugSwitcher.DoNotCheckPlatformSupport(false);
        }

        public static bool isExcaliburCapableBIOS()
        {
            return SMbios_utils.isExcaliburCapableBIOS(WinAPI.Provider.RSMB, 0);
        }
    }
}
