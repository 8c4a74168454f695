// Stand-in for Plugin.Connectivity.Abstractions (package Xam.Plugin.Connectivity): IConnectivity, ConnectionType and the event args.
using System;
using System.Collections.Generic;

namespace Plugin.Connectivity.Abstractions
{
    public enum ConnectionType
    {
        Cellular,
        WiFi,
        Desktop,
        Wimax,
        Other,
        Bluetooth
    }

    /// <summary>
    /// Unlike the plugin's IConnectivity, this declares no reachability checks and no Bandwidths.
    /// </summary>
    public interface IConnectivity : IDisposable
    {
        bool IsConnected { get; }

        IEnumerable<ConnectionType> ConnectionTypes { get; }

        event ConnectivityChangedEventHandler ConnectivityChanged;

        event ConnectivityTypeChangedEventHandler ConnectivityTypeChanged;
    }

    public delegate void ConnectivityChangedEventHandler(object sender, ConnectivityChangedEventArgs e);

    public delegate void ConnectivityTypeChangedEventHandler(object sender, ConnectivityTypeChangedEventArgs e);

    public class ConnectivityChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }
    }

    public class ConnectivityTypeChangedEventArgs : EventArgs
    {
        public bool IsConnected { get; set; }

        public IEnumerable<ConnectionType> ConnectionTypes { get; set; }
    }
}
