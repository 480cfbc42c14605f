/*
 * Writes an object to an XML file and reads it back with an XmlSerializer for the type argument.
 * Errors raised while creating, writing or reading the file are logged and turned into a false or
 * null result.
 */
using System.IO;
using System.Xml.Serialization;

namespace utilities
{
    public class ManifestUtil
    {
        /// <summary>
        /// Returns false without logging when the file exists and overwrite is false. File.Create
        /// truncates an existing file, and the UTF-8 writer emits a byte-order mark first.
        /// </summary>
        public static bool Serialize<T>(T obj, string file, bool overwrite) where T : class
        {
            bool bret = false;
            XmlSerializer x = new XmlSerializer(typeof(T));
            try
            {
                if ((File.Exists(file)) && overwrite == false)
                {
                    return false;
                }
                using (var fileStream = File.Create(file))
                using (TextWriter writer = new StreamWriter(fileStream, System.Text.Encoding.UTF8))
                {
                    x.Serialize(writer, obj);
                    bret = true;
                }
            }
            catch (System.Exception ee)
            {
                Utils.Log.Error(string.Format("Failed to Serialize object to xml : {0}", ee.ToString()));
            }
            return bret;
        }

        public static T Deserialize<T>(string xmlfile) where T : class
        {
            XmlSerializer x = new XmlSerializer(typeof(T));
            object toret = null;
            try
            {
                // A missing file and a failed read both give null, so a caller cannot tell them
                // apart from the result alone.
                if (!File.Exists(xmlfile))
                {
                    return default(T);
                }
                using (TextReader reader = new StreamReader(xmlfile))
                {
                    toret = x.Deserialize(reader);
                }
            }
            catch (System.Exception ee)
            {
                Utils.Log.Error(string.Format("Failed to deserialize xml to object : {0}", ee.ToString()));
            }
            return (T)toret;
        }
    }
}
