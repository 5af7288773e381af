/*
 * Wraps the native WLAN API's hosted network. The constructor opens a client handle, registers for
 * hosted-network notifications and initialises the hosted-network settings, and every later call
 * reuses that handle. SetConnectionSettings and SetSecondaryKey configure the SSID, peer limit and
 * passphrase, while StartHostedNetwork and StopHostedNetwork force the network on or off. Each
 * checked native call turns a nonzero return code into a Win32Exception. OnNotification receives
 * native notifications, unpacks their payload structs and raises the start, stop, join and leave
 * events.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Share_Evil
{
    public class WlanEventArgs : EventArgs
    {
        /// <summary>
        /// The peer's MAC as upper-case hex pairs joined by colons.
        /// </summary>
        public string MAC { get; set; }
    }

    public class WlanManager
    {
        private const int WLAN_NOTIFICATION_SOURCE_HNWK = 0x80;
        private const int wlan_hosted_network_state_change = 0x1000;
        private const int wlan_hosted_network_peer_state_change = 0x1001;
        private const int wlan_hosted_network_opcode_connection_settings = 0;
        private const int wlan_hosted_network_active = 2;
        private const int wlan_hosted_network_peer_state_authenticated = 1;

        private readonly IntPtr _handle;
        /// <summary>
        /// Holds the delegate passed to WlanRegisterNotification so the garbage collector can't
        /// reclaim it while native code may still call it.
        /// </summary>
        private readonly WLAN_NOTIFICATION_CALLBACK _notificationCallback;

        public event EventHandler HostedNetworkStarted;
        public event EventHandler HostedNetworkStopped;
        public event EventHandler<WlanEventArgs> StationJoin;
        public event EventHandler<WlanEventArgs> StationLeave;

        private delegate void WLAN_NOTIFICATION_CALLBACK(ref WLAN_NOTIFICATION_DATA notificationData, IntPtr context);

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(int dwClientVersion, IntPtr pReserved, out int pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanRegisterNotification(IntPtr hClientHandle, int dwNotifSource, bool bIgnoreDuplicate, WLAN_NOTIFICATION_CALLBACK funcCallback, IntPtr pCallbackContext, IntPtr pReserved, out int pdwPrevNotifSource);

        [DllImport("wlanapi.dll")]
        private static extern int WlanHostedNetworkInitSettings(IntPtr hClientHandle, out int pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanHostedNetworkSetProperty(IntPtr hClientHandle, int opCode, int dwDataSize, ref WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS pvData, out int pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanHostedNetworkSetSecondaryKey(IntPtr hClientHandle, int dwKeyLength, byte[] pucKeyData, bool bIsPassPhrase, bool bPersistent, out int pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanHostedNetworkForceStart(IntPtr hClientHandle, out int pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanHostedNetworkForceStop(IntPtr hClientHandle, out int pFailReason, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanHostedNetworkQueryStatus(IntPtr hClientHandle, out IntPtr ppWlanHostedNetworkStatus, IntPtr pvReserved);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);

        public WlanManager()
        {
            int negotiatedVersion;
            int previousSource;
            int failReason;
            _notificationCallback = OnNotification;
            // Requests client version 2. The handle must exist before registration and settings
            // init, since both of them use it.
            Check(WlanOpenHandle(2, IntPtr.Zero, out negotiatedVersion, out _handle));
            // Registering only the hosted-network source means OnNotification sees just
            // hosted-network codes. Passing true asks the API to drop repeated notifications.
            Check(WlanRegisterNotification(_handle, WLAN_NOTIFICATION_SOURCE_HNWK, true, _notificationCallback, IntPtr.Zero, IntPtr.Zero, out previousSource));
            Check(WlanHostedNetworkInitSettings(_handle, out failReason, IntPtr.Zero));
        }

        public Guid HostedNetworkInterfaceGuid
        {
            get
            {
                IntPtr status;
                // The API allocates the status block. It is copied into a managed struct and only
                // then freed, so the returned Guid outlives the native memory.
                Check(WlanHostedNetworkQueryStatus(_handle, out status, IntPtr.Zero));
                WLAN_HOSTED_NETWORK_STATUS hostedNetworkStatus = (WLAN_HOSTED_NETWORK_STATUS)Marshal.PtrToStructure(status, typeof(WLAN_HOSTED_NETWORK_STATUS));
                WlanFreeMemory(status);
                return hostedNetworkStatus.IPDeviceID;
            }
        }

        public void SetConnectionSettings(string ssid, int maxNumberOfPeers)
        {
            int failReason;
            // The SSID must encode to at most 32 UTF-8 bytes, or Array.Copy throws before any
            // native call. For example, Home gives 4 bytes, so uSSIDLength is 4 and the other 28
            // bytes stay zero.
            byte[] ssidBytes = Encoding.UTF8.GetBytes(ssid);
            WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS settings = new WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
            {
                uSSIDLength = ssidBytes.Length,
                ucSSID = new byte[32],
                dwMaxNumberOfPeers = maxNumberOfPeers
            };
            Array.Copy(ssidBytes, settings.ucSSID, ssidBytes.Length);
            // Marshal.SizeOf gives the native size of the struct, including its inline 32-byte
            // array, which the API takes as dwDataSize.
            Check(WlanHostedNetworkSetProperty(_handle, wlan_hosted_network_opcode_connection_settings, Marshal.SizeOf(settings), ref settings, out failReason, IntPtr.Zero));
        }

        public void SetSecondaryKey(string passKey)
        {
            int failReason;
            // A passphrase's length counts its terminating null.
            byte[] keyData = Encoding.ASCII.GetBytes(passKey + "\0");
            // Passed as a passphrase and persisted; for abcdefgh, keyData is 9 bytes.
            Check(WlanHostedNetworkSetSecondaryKey(_handle, keyData.Length, keyData, true, true, out failReason, IntPtr.Zero));
        }

        public void StartHostedNetwork()
        {
            int failReason;
            Check(WlanHostedNetworkForceStart(_handle, out failReason, IntPtr.Zero));
        }

        public void StopHostedNetwork()
        {
            int failReason;
            Check(WlanHostedNetworkForceStop(_handle, out failReason, IntPtr.Zero));
        }

        private static void Check(int code)
        {
            // A native failure code becomes a Win32Exception carrying that code; the separate
            // failReason outputs are not examined.
            if (code != 0)
                throw new Win32Exception(code);
        }

        /// <summary>
        /// The WLAN API calls this on its own thread, so handlers that touch the UI must dispatch
        /// to it. pData points to a struct whose type depends on NotificationCode.
        /// </summary>
        private void OnNotification(ref WLAN_NOTIFICATION_DATA notificationData, IntPtr context)
        {
            if (notificationData.NotificationCode == wlan_hosted_network_state_change)
            {
                WLAN_HOSTED_NETWORK_STATE_CHANGE change = (WLAN_HOSTED_NETWORK_STATE_CHANGE)Marshal.PtrToStructure(notificationData.pData, typeof(WLAN_HOSTED_NETWORK_STATE_CHANGE));
                // Entering the active state counts as started and leaving it counts as stopped. A
                // change between two non-active states raises nothing.
                EventHandler handler = change.NewState == wlan_hosted_network_active ? HostedNetworkStarted
                    : change.OldState == wlan_hosted_network_active ? HostedNetworkStopped : null;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
            else if (notificationData.NotificationCode == wlan_hosted_network_peer_state_change)
            {
                WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE change = (WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE)Marshal.PtrToStructure(notificationData.pData, typeof(WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE));
                // Any peer change whose new state is not authenticated counts as a leave. The MAC
                // comes from the new state, so bytes 00 1A 2B 3C 4D 5E give 00:1A:2B:3C:4D:5E.
                EventHandler<WlanEventArgs> handler = change.NewState.PeerAuthState == wlan_hosted_network_peer_state_authenticated ? StationJoin : StationLeave;
                if (handler != null)
                    handler(this, new WlanEventArgs { MAC = BitConverter.ToString(change.NewState.PeerMacAddress).Replace('-', ':') });
            }
        }

        /// <summary>
        /// These structs mirror the native layouts field by field in order, and the ByValArray
        /// sizes make the arrays inline. Reordering or resizing a field breaks marshalling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WLAN_NOTIFICATION_DATA
        {
            public int NotificationSource;
            public int NotificationCode;
            public Guid InterfaceGuid;
            public int dwDataSize;
            public IntPtr pData;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WLAN_HOSTED_NETWORK_CONNECTION_SETTINGS
        {
            public int uSSIDLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] ucSSID;
            public int dwMaxNumberOfPeers;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WLAN_HOSTED_NETWORK_STATUS
        {
            public int HostedNetworkState;
            /// <summary>
            /// The Guid of the hosted network's virtual interface, returned by
            /// HostedNetworkInterfaceGuid.
            /// </summary>
            public Guid IPDeviceID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] wlanHostedNetworkBSSID;
            public int dot11PhyType;
            public int ulChannelFrequency;
            public int dwNumberOfPeers;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WLAN_HOSTED_NETWORK_STATE_CHANGE
        {
            public int OldState;
            public int NewState;
            public int StateChangeReason;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WLAN_HOSTED_NETWORK_PEER_STATE
        {
            /// <summary>
            /// Six inline bytes holding the peer's MAC address.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
            public byte[] PeerMacAddress;
            public int PeerAuthState;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WLAN_HOSTED_NETWORK_DATA_PEER_STATE_CHANGE
        {
            public WLAN_HOSTED_NETWORK_PEER_STATE OldState;
            public WLAN_HOSTED_NETWORK_PEER_STATE NewState;
            public int PeerStateChangeReason;
        }
    }
}
