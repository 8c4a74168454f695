// Stand-in for the LinkOS.Plugin package (Zebra Link-OS SDK, LinkOS.Plugin.Abstractions): the
// interfaces and enums the app uses for Bluetooth/USB label printers.
namespace LinkOS.Plugin.Abstractions
{
    public enum PrinterLanguage
    {
        ZPL,
        CPCL,
        LINE_PRINT,
    }

    public interface IConnection
    {
        bool IsConnected { get; }

        void Open();

        void Close();

        void Write(byte[] data);
    }

    /// <summary>
    /// Only the ready flag is declared here; the SDK's printer status also reports states such as
    /// head open, paper out and paused.
    /// </summary>
    public interface IPrinterStatus
    {
        bool IsReadyToPrint { get; }
    }

    public interface IZebraPrinter
    {
        IPrinterStatus CurrentStatus { get; }

        PrinterLanguage PrinterControlLanguage { get; }

        void SendFileContents(string filePath);

        string[] RetrieveFileNames();
    }

    public interface IDiscoveredPrinter
    {
        string Address { get; }
    }

    public interface IDiscoveredPrinterBluetooth : IDiscoveredPrinter
    {
        string FriendlyName { get; }
    }

    public interface IDiscoveredPrinterUsb : IDiscoveredPrinter
    {
        bool HasPermissionToCommunicate { get; }

        void RequestPermission(object context);
    }

    public interface IDiscoveryHandler
    {
        void DiscoveryError(string message);

        void DiscoveryFinished();

        void FoundPrinter(IDiscoveredPrinter discoveredPrinter);
    }

    public class ConnectionException : System.Exception
    {
        public ConnectionException(string message) : base(message)
        {
        }
    }
}
