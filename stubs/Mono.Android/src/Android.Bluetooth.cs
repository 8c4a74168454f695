// Stand-in for Mono.Android's Android.Bluetooth.BluetoothAdapter: the handheld's one adapter, on.
namespace Android.Bluetooth
{
    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        private static readonly BluetoothAdapter adapter = new BluetoothAdapter();

        private BluetoothAdapter()
        {
        }

        public static BluetoothAdapter DefaultAdapter
        {
            get { return adapter; }
        }

        public bool IsEnabled { get; private set; } = true;

        public bool IsDiscovering { get; private set; }

        public bool Enable()
        {
            // The adapter turns on at once. Android's Enable only starts turning it on.
            IsEnabled = true;
            return true;
        }

        public bool CancelDiscovery()
        {
            IsDiscovering = false;
            return true;
        }
    }
}
