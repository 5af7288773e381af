/*
 * Drives Windows Internet Connection Sharing through the HNetCfg.HNetShare COM object, which is
 * created anew for each query. Connections snapshots every connection into a list. EnableIcs first
 * clears sharing everywhere, then marks one connection, found by Guid, as the public side and
 * another as the private side. GetVirtualConnection finds the hosted-network adapter by its
 * description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Share_Evil
{
    public class IcsManager
    {
        private const int ICSSHARINGTYPE_PUBLIC = 0;
        private const int ICSSHARINGTYPE_PRIVATE = 1;

        public IEnumerable<IcsConnection> Connections
        {
            get
            {
                dynamic sharingManager = CreateSharingManager();
                List<IcsConnection> connections = new List<IcsConnection>();
                foreach (dynamic connection in sharingManager.EnumEveryConnection)
                    connections.Add(new IcsConnection(sharingManager, connection));
                return connections;
            }
        }

        public bool SharingInstalled
        {
            get { return CreateSharingManager().SharingInstalled; }
        }

        public void EnableIcs(Guid shared, Guid home)
        {
            DisableIcsOnAll();
            // Read once because each get of Connections builds a new sharing manager and list, so
            // both lookups search one snapshot. First throws if either Guid is absent.
            IEnumerable<IcsConnection> connections = Connections;
            IcsConnection sharedConnection = connections.First(connection => connection.Guid == shared);
            IcsConnection homeConnection = connections.First(connection => connection.Guid == home);
            sharedConnection.EnableSharing(ICSSHARINGTYPE_PUBLIC);
            homeConnection.EnableSharing(ICSSHARINGTYPE_PRIVATE);
        }

        public void DisableIcsOnAll()
        {
            // Connections whose configuration couldn't be read are skipped, since DisableSharing
            // calls into that configuration.
            foreach (IcsConnection connection in Connections.Where(connection => connection.IsSupported))
                connection.DisableSharing();
        }

        public NetworkInterface GetVirtualConnection()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(networkInterface => networkInterface.Description.Contains("Hosted Network Virtual Adapter"));
        }

        private static dynamic CreateSharingManager()
        {
            return Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.HNetShare", true));
        }
    }
}
