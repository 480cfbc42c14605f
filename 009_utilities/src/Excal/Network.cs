using System.Net.NetworkInformation;

namespace Excal
{
    /// <summary>
    /// Network notifications of this machine.
    /// </summary>
    public static class Network
    {
        /// <summary>Raised when an IP address of a network interface changes.</summary>
        public static class AddressChanged
        {
            public static void Subscribe(NetworkAddressChangedEventHandler handler)
            {
                NetworkChange.NetworkAddressChanged += handler;
            }

            public static void Unsubscribe(NetworkAddressChangedEventHandler handler)
            {
                NetworkChange.NetworkAddressChanged -= handler;
            }
        }
    }
}
