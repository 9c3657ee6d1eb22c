/*
 * Returns the first IPv4 address that DNS lists for this machine's host name, or null when no
 * network is available or no IPv4 address is listed.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EvleRio.Network.Helpers
{
    public static class IPHelper
    {
        public static IPAddress GetOwnIP()
        {
            if( !NetworkInterface.GetIsNetworkAvailable() )
                return null;

            var host = Dns.GetHostEntry( Dns.GetHostName() );
            foreach( var ip in host.AddressList )
                if( ip.AddressFamily == AddressFamily.InterNetwork )
                    return ip;
            return null;
        }
    }
}
