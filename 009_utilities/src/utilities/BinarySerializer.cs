/*
 * Writes an object of type T to a file and reads it back with DataContractSerializer, so T must be
 * serializable by that serializer. Either direction logs the message of any exception through
 * Utils.Log.Error instead of throwing it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

namespace utilities
{
    public class BinarySerializer
    {
        public static T Deserialize<T>(string file)
        {
            DataContractSerializer formatter = new DataContractSerializer(typeof(T));
            try
            {
                using (Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return (T)formatter.ReadObject(stream);
                }
            }
            catch (Exception exception)
            {
                Utils.Log.Error(exception.Message);
            }
            // Reached only after a caught exception, so a missing or malformed file yields null
            // for reference types and the zero value for value types.
            return default(T);
        }

        public static void Serialize<T>(T obj, string file)
        {
            DataContractSerializer formatter = new DataContractSerializer(typeof(T));
            try
            {
                using (Stream stream = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    formatter.WriteObject(stream, obj);
                }
            }
            catch (Exception exception)
            {
                Utils.Log.Error(exception.Message);
            }
        }
    }
}
