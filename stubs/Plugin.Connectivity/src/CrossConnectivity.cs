// Stand-in for Plugin.Connectivity.CrossConnectivity (package Xam.Plugin.Connectivity): the machine's real network state,
// read through System.Net.NetworkInformation, with ForcedState for the stand-in device to switch the network by hand.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using Plugin.Connectivity.Abstractions;

namespace Plugin.Connectivity
{
    public static class CrossConnectivity
    {
        static readonly Lazy<ConnectivityImpl> implementation = new Lazy<ConnectivityImpl>(() => new ConnectivityImpl());
        static bool? forcedState;

        public static IConnectivity Current => implementation.Value;

        /// <summary>
        /// Null (the default): IsConnected follows the machine's network interfaces (loopback does
        /// not count, as on a phone). True/false: the device's network is switched on/off by hand;
        /// setting it raises the change events as a real change would.
        /// </summary>
        public static bool? ForcedState
        {
            get { return forcedState; }
            set
            {
                forcedState = value;
                if (implementation.IsValueCreated)
                    implementation.Value.Refresh();
            }
        }

        internal static bool? Forced => forcedState;
    }

    internal class ConnectivityImpl : IConnectivity
    {
        readonly object sync = new object();
        bool lastConnected;
        List<ConnectionType> lastTypes;

        public ConnectivityImpl()
        {
            lastConnected = IsConnected;
            lastTypes = ConnectionTypes.ToList();
            try
            {
                NetworkChange.NetworkAvailabilityChanged += OnNetworkChanged;
                NetworkChange.NetworkAddressChanged += OnNetworkChanged;
            }
            catch (Exception)
            {
                // No change notifications on this platform; ForcedState still raises the events.
            }
        }

        public event ConnectivityChangedEventHandler ConnectivityChanged;

        public event ConnectivityTypeChangedEventHandler ConnectivityTypeChanged;

        public bool IsConnected
        {
            get
            {
                var forced = CrossConnectivity.Forced;
                if (forced.HasValue)
                    return forced.Value;
                // The state comes from the host's network interfaces, not from the Android
                // connectivity service that the plugin queries.
                return ActiveInterfaces().Any();
            }
        }

        public IEnumerable<ConnectionType> ConnectionTypes
        {
            get
            {
                var forced = CrossConnectivity.Forced;
                if (forced == false)
                    return new ConnectionType[0];
                var types = ActiveInterfaces().Select(ToConnectionType).Distinct().ToList();
                // When the network is switched on by hand and no interface is live, the device
                // reports Other, so a forced true never comes with an empty type list.
                if (forced == true && types.Count == 0)
                    types.Add(ConnectionType.Other);
                return types;
            }
        }

        static IEnumerable<NetworkInterface> ActiveInterfaces()
        {
            NetworkInterface[] all;
            try
            {
                all = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (NetworkInformationException)
            {
                return Enumerable.Empty<NetworkInterface>();
            }
            // An interface counts only when it is up and is neither loopback nor tunnel. A host
            // whose only live interfaces are loopback and tunnel reads as disconnected.
            return all.Where(n => n.OperationalStatus == OperationalStatus.Up
                && n.NetworkInterfaceType != NetworkInterfaceType.Loopback
                && n.NetworkInterfaceType != NetworkInterfaceType.Tunnel);
        }

        static ConnectionType ToConnectionType(NetworkInterface n)
        {
            switch (n.NetworkInterfaceType)
            {
                case NetworkInterfaceType.Wireless80211:
                    return ConnectionType.WiFi;
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.FastEthernetT:
                case NetworkInterfaceType.FastEthernetFx:
                    return ConnectionType.Desktop;
                case NetworkInterfaceType.Wman:
                    return ConnectionType.Wimax;
                case NetworkInterfaceType.Ppp:
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2:
                    return ConnectionType.Cellular;
                default:
                    return ConnectionType.Other;
            }
        }

        void OnNetworkChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        internal void Refresh()
        {
            var connected = IsConnected;
            var types = ConnectionTypes.ToList();
            bool connectedChanged, typesChanged;
            lock (sync)
            {
                connectedChanged = connected != lastConnected;
                typesChanged = !types.SequenceEqual(lastTypes);
                lastConnected = connected;
                lastTypes = types;
            }
            if (connectedChanged)
                ConnectivityChanged?.Invoke(this, new ConnectivityChangedEventArgs { IsConnected = connected });
            if (typesChanged)
                ConnectivityTypeChanged?.Invoke(this, new ConnectivityTypeChangedEventArgs { IsConnected = connected, ConnectionTypes = types });
        }

        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        }
    }
}
