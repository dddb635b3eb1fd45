/*
 * Holds a SOCKS proxy endpoint and credentials. The constructor resolves hostname with a blocking
 * DNS lookup and keeps the first address returned, which may be IPv4 or IPv6.
 */
using System.Net;
using System.Net.Sockets;
using SM_Core;

namespace SM_NetworkCore
{
    public struct SocksProxy
    {
        public IPAddress host; 
        public ushort port; 
        public string username; 
        public string password; 

        public SocksProxy(string hostname, ushort port, string username, string password)
        {
            this.port = port;
            this.username = username;
            this.password = password;

            this.host = Dns.GetHostEntry(hostname).AddressList[0];
        }

    }

}
