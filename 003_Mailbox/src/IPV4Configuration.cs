/*
 * Holds one IPv4 interface setting (DHCP flag, address, mask, gateway, MAC and a DNS list) as an
 * object whose values change only through CopyContent. Reads return plain values or a fresh copy
 * of the DNS list. Equals and GetHashCode compare field by field, so two settings can be matched
 * as values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mailbox
{
    public class IPV4Configuration
    {
        private bool _DHCP;
        private UInt32 _IP;
        private UInt32 _Mask;
        private UInt32 _Gateway;
        private UInt64 _MacAddress;

        // DNSs is readonly outside the class. 
        private List<UInt32> _DNSs;

        public bool DHCP { get { return _DHCP; } }
        public UInt32 IP { get { return _IP; } }
        public UInt32 Mask { get { return _Mask; } }
        public UInt32 Gateway { get { return _Gateway; } }
        public UInt64 MacAddress { get { return _MacAddress; } }

        // Make a defensive copy for return value, to return invariant object without introducing synchronization overhead.
        public List<UInt32> DNSs { get { return _DNSs.ToList(); } }

        /// <summary>
        /// When DNSs is omitted the list starts empty rather than null. A supplied list is copied,
        /// so later changes to the caller's list do not reach this object.
        /// </summary>
        public IPV4Configuration(bool DHCP, UInt64 MacAddress, IList<UInt32> DNSs = null,  UInt32 IP = 0, UInt32 Mask = 0, UInt32 Gateway = 0)
        {
            _DHCP = DHCP;
            _IP = IP;
            _MacAddress = MacAddress;
            _Mask = Mask;
            _Gateway = Gateway;
            if (null == DNSs) _DNSs = new List<uint>();
            else _DNSs = new List<uint>(DNSs);
        }

        /// <summary>
        /// Overwrites every field of this object in place, so references held elsewhere see the new
        /// values. toBeCopied must not be null.
        /// </summary>
        public void CopyContent(IPV4Configuration toBeCopied)
        {
            _DHCP = toBeCopied.DHCP;
            _IP = toBeCopied.IP;
            _MacAddress = toBeCopied.MacAddress;
            _Mask = toBeCopied.Mask;
            _Gateway = toBeCopied.Gateway;
            if (null == toBeCopied.DNSs) _DNSs = new List<uint>();
            else _DNSs = new List<uint>(toBeCopied.DNSs);
        }

        public override bool Equals(Object obj)
        {
            bool result = false;
            if(null != obj)
            {
                IPV4Configuration other = obj as IPV4Configuration;
                if (null != other)
                {
                    // DNS lists must match in order, so [a, b] and [b, a] are not equal.
                    result = this.DHCP.Equals(other.DHCP)
                        && this.IP.Equals(other.IP)
                        && this.Mask.Equals(other.Mask)
                        && this.Gateway.Equals(other.Gateway)
                        && this.MacAddress.Equals(other.MacAddress)
                        && (null != this.DNSs) && this.DNSs.SequenceEqual(other.DNSs);
                }
            }
            
            return result;
        }

        public override int GetHashCode()
        {
            int result = this.DHCP.GetHashCode()
                        ^ this.IP.GetHashCode()
                        ^ this.Mask.GetHashCode()
                        ^ this.Gateway.GetHashCode()
                        ^ this.MacAddress.GetHashCode();

            // XOR of the DNS entries ignores their order, which keeps equal objects hashing alike.
            // Example: DNS values 1 and 2 fold 1 ^ 2 = 3 into the field hash.
            foreach (uint ip in this.DNSs)
            {
                result = result ^ (int)ip;
            }

            return result;
        }
    }
}
