// Stand-in for the LinkOS.Plugin package (Zebra Link-OS SDK, LinkOS.Plugin): ConnectionBuilder,
// ZebraPrinterFactory and the Bluetooth/USB discoverers. There is no radio: the printers the
// device "has" are kept in the static StandInPrinters registry, and a connection keeps in memory
// what was written to it, so a printed label can be read back; a printer that is not ready refuses
// what is written.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LinkOS.Plugin.Abstractions;

namespace LinkOS.Plugin
{
    /// <summary>
    /// The printers within reach of the stand-in device: address -> name, ready flag, bytes
    /// written and files stored. A test or the stand-in device adds printers and reads back what
    /// was printed. Addresses starting with "USB:" are USB printers, all others Bluetooth.
    /// </summary>
    public static class StandInPrinters
    {
        internal class Entry
        {
            public string Address;
            public string FriendlyName;
            public bool IsReady = true;
            public bool HasUsbPermission;
            public readonly MemoryStream Written = new MemoryStream();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }

        private static readonly Dictionary<string, Entry> printers = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);

        internal static object Locker { get; } = new object();

        public static void Add(string address, string friendlyName, bool isReady = true)
        {
            lock (Locker)
            {
                if (!printers.TryGetValue(address, out var e))
                {
                    e = new Entry { Address = address };
                    printers[address] = e;
                }
                e.FriendlyName = friendlyName;
                e.IsReady = isReady;
            }
        }

        public static bool Remove(string address)
        {
            lock (Locker)
            {
                return printers.Remove(address);
            }
        }

        public static void Clear()
        {
            lock (Locker)
            {
                printers.Clear();
            }
        }

        public static List<string> Addresses
        {
            get
            {
                lock (Locker)
                {
                    return printers.Keys.ToList();
                }
            }
        }

        public static bool Contains(string address)
        {
            lock (Locker)
            {
                return address != null && printers.ContainsKey(address);
            }
        }

        public static void SetReady(string address, bool isReady)
        {
            lock (Locker)
            {
                Get(address).IsReady = isReady;
            }
        }

        public static bool IsReady(string address)
        {
            lock (Locker)
            {
                return printers.TryGetValue(address, out var e) && e.IsReady;
            }
        }

        /// <summary>All bytes written to the printer so far.</summary>
        public static byte[] GetWrittenBytes(string address)
        {
            lock (Locker)
            {
                return printers.TryGetValue(address, out var e) ? e.Written.ToArray() : new byte[0];
            }
        }

        /// <summary>All text written to the printer so far (UTF-8).</summary>
        public static string GetWrittenText(string address)
        {
            return Encoding.UTF8.GetString(GetWrittenBytes(address));
        }

        public static void ClearWritten(string address)
        {
            lock (Locker)
            {
                if (printers.TryGetValue(address, out var e))
                {
                    e.Written.SetLength(0);
                }
            }
        }

        internal static Entry Get(string address)
        {
            if (address == null || !printers.TryGetValue(address, out var e))
            {
                throw new ConnectionException("Could not connect to device: no printer at " + address);
            }
            return e;
        }

        internal static List<Entry> Entries()
        {
            lock (Locker)
            {
                return printers.Values.ToList();
            }
        }
    }

    public class ConnectionBuilder
    {
        public static ConnectionBuilder Current { get; } = new ConnectionBuilder();

        /// <summary>Builds a connection from a description such as "BT:00:11:22:33:44:55".</summary>
        public IConnection Build(string description)
        {
            if (string.IsNullOrWhiteSpace(description))
            {
                throw new ConnectionException("Empty connection description");
            }
            string address = description;
            if (description.StartsWith("BT:", StringComparison.OrdinalIgnoreCase))
            {
                address = description.Substring(3);
            }
            else if (description.StartsWith("BTLE:", StringComparison.OrdinalIgnoreCase))
            {
                address = description.Substring(5);
            }
            return new StandInConnection(address);
        }
    }

    internal class StandInConnection : IConnection
    {
        public StandInConnection(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public bool IsConnected { get; private set; }

        public void Open()
        {
            lock (StandInPrinters.Locker)
            {
                StandInPrinters.Get(Address);
                IsConnected = true;
            }
        }

        public void Close()
        {
            IsConnected = false;
        }

        /// <summary>
        /// Writing to a printer marked not ready throws in this stub, while the SDK's connection
        /// only sends the bytes and does not look at printer status first.
        /// </summary>
        public void Write(byte[] data)
        {
            if (!IsConnected)
            {
                throw new ConnectionException("The connection is not open");
            }
            lock (StandInPrinters.Locker)
            {
                var e = StandInPrinters.Get(Address);
                // a printer that is not ready (cover open, out of media) takes no label
                if (!e.IsReady)
                {
                    throw new ConnectionException("Printer " + Address + " is not ready to print");
                }
                if (data != null)
                {
                    e.Written.Write(data, 0, data.Length);
                }
            }
        }
    }

    public class ZebraPrinterFactory
    {
        public static ZebraPrinterFactory Current { get; } = new ZebraPrinterFactory();

        public IZebraPrinter GetInstance(PrinterLanguage language, IConnection connection)
        {
            if (connection == null)
            {
                throw new ArgumentNullException(nameof(connection));
            }
            if (!connection.IsConnected)
            {
                throw new ConnectionException("The connection is not open");
            }
            return new StandInPrinter(language, connection);
        }
    }

    internal class StandInPrinter : IZebraPrinter, IPrinterStatus
    {
        private readonly IConnection connection;

        public StandInPrinter(PrinterLanguage language, IConnection connection)
        {
            PrinterControlLanguage = language;
            this.connection = connection;
        }

        public PrinterLanguage PrinterControlLanguage { get; }

        private string Address => (connection as StandInConnection)?.Address;

        public IPrinterStatus CurrentStatus
        {
            get
            {
                if (!connection.IsConnected)
                {
                    throw new ConnectionException("The connection is not open");
                }
                lock (StandInPrinters.Locker)
                {
                    StandInPrinters.Get(Address);
                }
                return this;
            }
        }

        /// <summary>
        /// Readiness here comes from the registry flag alone, whereas the SDK's status is read from
        /// the printer over the open connection.
        /// </summary>
        public bool IsReadyToPrint => connection.IsConnected && StandInPrinters.IsReady(Address);

        /// <summary>Sends a file's contents to the printer (as written data) and stores it there by name.</summary>
        public void SendFileContents(string filePath)
        {
            // Besides writing the bytes, this stub stores them under the bare file name so
            // RetrieveFileNames lists it whatever the contents are; the SDK only sends the file's
            // contents, and anything kept on the printer depends on the commands inside them.
            var bytes = File.ReadAllBytes(filePath);
            connection.Write(bytes);
            lock (StandInPrinters.Locker)
            {
                StandInPrinters.Get(Address).Files[Path.GetFileName(filePath)] = bytes;
            }
        }

        public string[] RetrieveFileNames()
        {
            if (!connection.IsConnected)
            {
                throw new ConnectionException("The connection is not open");
            }
            lock (StandInPrinters.Locker)
            {
                return StandInPrinters.Get(Address).Files.Keys.ToArray();
            }
        }
    }

    public class DiscoveredPrinterBluetooth : IDiscoveredPrinterBluetooth
    {
        public DiscoveredPrinterBluetooth(string address, string friendlyName)
        {
            Address = address;
            FriendlyName = friendlyName;
        }

        public string Address { get; }

        public string FriendlyName { get; }
    }

    public class DiscoveredPrinterUsb : IDiscoveredPrinterUsb
    {
        public DiscoveredPrinterUsb(string address)
        {
            Address = address;
        }

        public string Address { get; }

        public bool HasPermissionToCommunicate
        {
            get
            {
                lock (StandInPrinters.Locker)
                {
                    return StandInPrinters.Contains(Address) && StandInPrinters.Get(Address).HasUsbPermission;
                }
            }
        }

        public void RequestPermission(object context)
        {
            // Permission is granted at once and the context is ignored, unlike the SDK, which asks
            // Android for USB permission and leaves the user to accept it.
            lock (StandInPrinters.Locker)
            {
                StandInPrinters.Get(Address).HasUsbPermission = true;
            }
        }
    }

    public class BluetoothDiscoverer
    {
        public static BluetoothDiscoverer Current { get; } = new BluetoothDiscoverer();

        /// <summary>Reports every Bluetooth printer in reach to the handler, then finishes.</summary>
        public void FindPrinters(object context, IDiscoveryHandler handler)
        {
            // The context argument is ignored here; every registered address without the "USB:"
            // prefix is reported as a Bluetooth printer, with no radio search.
            foreach (var e in StandInPrinters.Entries().Where(o => !o.Address.StartsWith("USB:", StringComparison.OrdinalIgnoreCase)))
            {
                handler.FoundPrinter(new DiscoveredPrinterBluetooth(e.Address, e.FriendlyName));
            }
            handler.DiscoveryFinished();
        }
    }

    public class UsbDiscoverer
    {
        public static UsbDiscoverer Current { get; } = new UsbDiscoverer();

        /// <summary>Reports every USB printer attached to the handler, then finishes.</summary>
        public void FindPrinters(object context, IDiscoveryHandler handler)
        {
            // Only registered addresses with the "USB:" prefix are reported, and the context is
            // not used.
            foreach (var e in StandInPrinters.Entries().Where(o => o.Address.StartsWith("USB:", StringComparison.OrdinalIgnoreCase)))
            {
                handler.FoundPrinter(new DiscoveredPrinterUsb(e.Address));
            }
            handler.DiscoveryFinished();
        }
    }
}
