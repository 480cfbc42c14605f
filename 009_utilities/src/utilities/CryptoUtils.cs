using System;
using System.Net;

namespace utilities
{
    public static class CryptoUtils
    {
        /// <summary>
        /// Set up SecurityProtocolType. It's recommended to call this function at 
        /// the beginning of Main().
        /// </summary>
        /// <param name="type"></param>
        private static void SetSecurityProtocolType(SecurityProtocolType type)
        {
            try
            {
                // IsDefined rejects combined values such as Tls11 | Tls12, so only a single named
                // protocol can be set this way.
                if (Enum.IsDefined(typeof(SecurityProtocolType), type))
                {
                    ServicePointManager.SecurityProtocol = type;
                }
            }
            catch (Exception ex)
            {
                Utils.Log.Error("SetSecurityProtocolType Error:" + ex);
            }
        }

        /// <summary>
        /// Apply the default TLS configuration to the application.
        /// </summary>
        public static void SetupDefaultTLSConfiguration()
        {
            SetSecurityProtocolType(SecurityProtocolType.Tls12);
        }
    }
}
