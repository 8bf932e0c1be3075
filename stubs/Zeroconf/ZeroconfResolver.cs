// Plain stand-in for the Zeroconf (mDNS) library. The services "on the network" are the lines
// "<service type> <IP address> <port>" of the file named by ZEROCONF_STANDIN; without it, none.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Zeroconf
{
    public interface IService
    {
        int Port { get; }
    }

    public interface IZeroconfHost
    {
        string IPAddress { get; }
        IReadOnlyDictionary<string, IService> Services { get; }
    }

    public class ResolveOptions
    {
        public ResolveOptions(string protocol)
        {
            Protocol = protocol;
        }

        public string Protocol { get; }
        public TimeSpan ScanTime { get; set; }
    }

    public static class ZeroconfResolver
    {
        /// <summary>
        /// ScanTime is ignored and the file is read at once, while Zeroconf listens on the network
        /// for the scan time.
        /// </summary>
        public static IReadOnlyList<IZeroconfHost> ResolveInternal(ResolveOptions options)
        {
            var file = Environment.GetEnvironmentVariable("ZEROCONF_STANDIN");
            if (string.IsNullOrEmpty(file))
            {
                return new List<IZeroconfHost>();
            }

            return File.ReadAllLines(file)
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length == 3 && fields[0] == options.Protocol)
                .Select(fields => (IZeroconfHost)new Host(fields[1], new Dictionary<string, IService> { [fields[0]] = new Service(int.Parse(fields[2])) }))
                .ToList();
        }

        private class Host : IZeroconfHost
        {
            public Host(string ipAddress, IReadOnlyDictionary<string, IService> services)
            {
                IPAddress = ipAddress;
                Services = services;
            }

            public string IPAddress { get; }
            public IReadOnlyDictionary<string, IService> Services { get; }
        }

        private class Service : IService
        {
            public Service(int port)
            {
                Port = port;
            }

            public int Port { get; }
        }
    }
}
