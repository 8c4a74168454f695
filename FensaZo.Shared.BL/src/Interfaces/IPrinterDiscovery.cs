using System.Threading.Tasks;
using LinkOS.Plugin.Abstractions;

namespace FensaZo.Shared.BL
{
    /// <summary>
    /// Finds label printers; the platform project implements it.
    /// </summary>
    public interface IPrinterDiscovery
    {
        void CancelDiscovery();

        void FindBluetoothPrinters(IDiscoveryHandler handler);

        void FindUsbPrinters(IDiscoveryHandler handler);

        void RequestUsbPermission(IDiscoveredPrinterUsb printer);

        Task EnableBluetooth();

        bool IsBluetoothEnabled();
    }
}
