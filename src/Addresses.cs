using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace RalbeTia
{
    public class StaticAddress : IAddressProvider
    {
        private readonly string _ip;

        public StaticAddress(string ip)
        {
            _ip = ip;
        }

        public string IP()
        {
            return _ip;
        }
    }

    /// <summary>
    /// The IPv4 address of the host that the setting RALBETIA_DB_HOST names; this machine when it
    /// is unset.
    /// </summary>
    public class DnsAddress2024 : IAddressProvider
    {
        public string IP()
        {
            string host = Environment.GetEnvironmentVariable("RALBETIA_DB_HOST");
            if (string.IsNullOrEmpty(host)) host = "localhost";
            return Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
        }
    }
}
