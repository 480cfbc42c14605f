/*
 * Turns an encrypted Wi-Fi profile file into a WLAN profile object. GenDecryptedWifiProfile reads
 * the file as JSON with a single Data field, then passes that value and the service tag to
 * Utils.DecryptedWifiProfile, which fills in the profile XML. GenWlanProfileFromXml maps that XML
 * onto the nested WLANProfile classes using XmlSerializer. Both methods catch and log every
 * exception instead of rethrowing it.
 */
using System;
using System.IO;
using System.Text;
using utilities;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace OSRIUtils
{
    public class OSRIWifiUtil : Singleton<OSRIWifiUtil>
    {
        /// <summary>
        /// Returns false when the file is missing, the JSON is literally null, decryption reports
        /// false, or any step throws. profileXML is empty on every exit before decryption runs. A
        /// missing file returns before the final result log line is written.
        /// </summary>
        public bool GenDecryptedWifiProfile(string sourceFilePath, out string profileXML, string serviceTag)
        {
            bool result = false;
            profileXML = string.Empty;
            try
            {
                Utils.Log.Info("Start GenDecryptedWifiProfile: sourceFilePath=" + sourceFilePath);
                profileXML = string.Empty;
                if (!File.Exists(sourceFilePath))
                {
                    return false;
                }

                var strBuilder = new StringBuilder();
                using (StreamReader file = new StreamReader(sourceFilePath))
                {
                    string lineInFile;
                    // Reading with ReadLine and writing with AppendLine rebuilds the text with
                    // Environment.NewLine endings plus a trailing newline, which the JSON parser
                    // ignores.
                    while ((lineInFile = file.ReadLine()) != null)
                    {
                        strBuilder.AppendLine(lineInFile);
                    }
                }

                string encrypedWifiProfile = strBuilder.ToString();
                strBuilder.Clear();

                // WifiInfo has only a constructor that takes data, so Json.NET builds it through
                // that constructor, matching the JSON property "Data" to the parameter by name
                // regardless of case.
                var deserializedProduct = JsonConvert.DeserializeObject<OSRIWifiUtil.WifiInfo>(encrypedWifiProfile);
                if (deserializedProduct != null)
                {
                    result = Utils.DecryptedWifiProfile(deserializedProduct.Data, serviceTag, ref profileXML);
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error(ex.Message);
            }

            Utils.Log.Info("GenDecryptedWifiProfile: result=" + result);
            return result;
        }

        /// <summary>
        /// Never returns null. If the XML is malformed, has a different root or namespace, or
        /// profileXml is null, the exception is logged and the method returns the freshly created
        /// WLANProfile, whose properties are all null.
        /// </summary>
        public WLANProfile GenWlanProfileFromXml(string profileXml)
        {
            WLANProfile retProfile = new WLANProfile();
            try
            {
                var ser = new XmlSerializer(typeof(WLANProfile));
                MemoryStream strm = new MemoryStream(Encoding.UTF8.GetBytes(profileXml));
                retProfile = (WLANProfile)ser.Deserialize(strm);                
                strm.Dispose();
            }
            catch (Exception ex)
            {
                Utils.Log.Error("OSRIWifiUtil.GenWlanProfileFromXml():" + ex.Message);
            }

            return retProfile;
        }

        public class WifiInfo
        {
            public string Data { get; set; }
            public WifiInfo(string data)
            {
                Data = data;
            }
        }

        /// <summary>
        /// The root element must be WLANProfile in the given namespace. Child elements declared
        /// without a namespace of their own are read in that same namespace.
        /// </summary>
        [Serializable()]
        [XmlRoot("WLANProfile", Namespace = "http://www.microsoft.com/networking/WLAN/profile/v1", IsNullable = false)]
        public class WLANProfile
        {
            [XmlElement("name")]
            public string Name { get; set; }
            [XmlElement("SSIDConfig")]
            public SSIDConfig SSIDConfig { get; set; }
            [XmlElement("connectionType")]
            public string ConnectionType { get; set; }
            [XmlElement("connectionMode")]
            public string ConnectionMode { get; set; }
            [XmlElement("MSM")]
            public MSM MSM { get; set; }
        }

        /// <summary>
        /// XmlRoot on these nested classes only takes effect when one of them is serialized as the
        /// document element. When used as members, they take the element names set on their
        /// parent's properties.
        /// </summary>
        [XmlRoot("SSIDConfig")]
        public class SSIDConfig
        {
            [XmlElement("SSID")]
            public SSID SSID { get; set; }
        }

        [XmlRoot("SSID")]
        public class SSID
        {
            [XmlElement("hex")]
            public string Hex { get; set; }
            [XmlElement("name")]
            public string Name { get; set; }
        }

        [XmlRoot("MSM")]
        public class MSM
        {
            [XmlElement("security")]
            public Security Security { get; set; }
        }

        [XmlRoot("security")]
        public class Security
        {
            [XmlElement("authEncryption")]
            public AuthEncryption AuthEncryption { get; set; }
            [XmlElement("sharedKey")]
            public SharedKey SharedKey { get; set; }
        }

        [XmlRoot("authEncryption")]
        public class AuthEncryption
        {
            [XmlElement("authentication")]
            public string Authentication { get; set; }
            [XmlElement("encryption")]
            public string Encryption { get; set; }
            [XmlElement("useOneX")]
            public string UseOneX { get; set; }
        }

        [XmlRoot("sharedKey")]
        public class SharedKey
        {
            [XmlElement("keyType")]
            public string KeyType { get; set; }
            [XmlElement("protected")]
            public string Protected { get; set; }
            [XmlElement("keyMaterial")]
            public string KeyMaterial { get; set; }
        }
    }
}
