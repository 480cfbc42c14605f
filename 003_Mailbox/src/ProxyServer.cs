/*
 * Holds one proxy's host, port and optional credentials, all set only by the constructor. Equal
 * compares two such settings, and IsValid checks one against the limits in Constants.
 */
using System;

namespace Mailbox
{
    public class ProxyServer
    {
        public string proxyName { get; private set; }
        public int port { get; private set; }
        public bool authFlag { get; private set; }
        public string loginName { get; private set; }
        public string passwd { get; private set; }
        
        // only the 1st two arugments are mandatory
        public ProxyServer(string server, int port=80, bool authFlag=false, string user="", string passwd="")
        {
            // Nulls become empty strings so Equal and IsValid can call Equals and Length without
            // null checks.
            if (null == server)
            {
                server = String.Empty;
            }
            if (null == user)
            {
                user = String.Empty;
            }

            if (null == passwd)
            {
                passwd = String.Empty;
            }
            this.proxyName = server;
            this.port = port;
            this.authFlag = authFlag;
            this.loginName = user;
            this.passwd = passwd;
        }
        
        public bool Equal(ProxyServer proxy)
        {
            bool result = false;
            // The host comparison is case-sensitive. Credentials are compared only when authFlag
            // is set, so two unauthenticated proxies with different stored passwords are equal.
            if (null != proxy && proxyName.Equals(proxy.proxyName) && port == proxy.port && authFlag == proxy.authFlag)
            {
                // check the login name and passwd if authFlag=true
                if (authFlag)
                {
                    if (loginName.Equals(proxy.loginName) && passwd.Equals(proxy.passwd))
                    {
                        // login name and passwd do match
                        result = true;
                    }
                }
                else
                {
                    result = true;
                }
            }

            return result;
        }

        // check whether the value is valid or not
        public bool IsValid()
        {
            bool result = true;

            // wrong proxyName
            if ((proxyName.Length <= 0) || (proxyName.Length > Constants.MaxStringLengthProxyServer))
            {
                result = false;
            }
            // wrong port
            else if (port > Constants.MaxProxyPortNum)
            {
                result = false;
            }
            else if (authFlag)
            {
                // invalid login name or passwd
                if ((loginName.Length == 0 && passwd.Length == 0)
                    || (loginName.Length > Constants.MaxStringLengthProxyLoginName)
                    || (passwd.Length > Constants.MaxStringLengthProxyLoginPasswd))
                {
                    result = false;
                }
            }
            
            return result;
        }
    }
}
