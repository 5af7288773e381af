/*
 * Wraps one network connection from the Windows ICS sharing manager. It captures the connection's
 * name, Guid and connected status, plus the sharing configuration used to switch ICS on or off for
 * it.
 */
using System;

namespace Share_Evil
{
    public class IcsConnection
    {
        private const int NCS_CONNECTED = 2;

        private readonly string _name;
        private readonly dynamic _configuration;

        // Reads the connection's properties at once: the list shows it on another thread than the one that made it.
        public IcsConnection(dynamic sharingManager, dynamic connection)
        {
            dynamic properties = sharingManager.NetConnectionProps[connection];
            _name = properties.Name;
            Guid = new Guid((string)properties.Guid);
            IsConnected = properties.Status == NCS_CONNECTED;
            try
            {
                // This throws for connections that can't be shared; the field then stays null and
                // IsSupported reports false.
                _configuration = sharingManager.INetSharingConfigurationForINetConnection[connection];
            }
            catch (Exception ex)
            {
                DebugUtils.PrintLog("IcsConnection", ex.Message, 25, "IcsConnection");
            }
        }

        public Guid Guid { get; private set; }

        public bool IsConnected { get; private set; }

        public bool IsSupported
        {
            get { return _configuration != null; }
        }

        internal void EnableSharing(int sharingType)
        {
            _configuration.EnableSharing(sharingType);
        }

        internal void DisableSharing()
        {
            // Only a connection that is currently shared gets switched off, so calling this on an
            // unshared one does nothing.
            if (_configuration.SharingEnabled)
                _configuration.DisableSharing();
        }

        public override string ToString()
        {
            return _name;
        }
    }
}
