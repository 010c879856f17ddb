using Microsoft.Win32;

namespace FMUController
{
    /// <summary>
    /// Remembers the printers (by port: IP address or port name) that have the barcode procedures
    /// installed, under the application's registry key.
    /// </summary>
    public class BarcodeRegistryData : IBarcodeData
    {
        private const string rkBarcodeDevices = @"Software\Obrefen\Obrefen Font Management Utility\BarcodeDevices";

        public bool IsInstalled(string strDevicePrinterPort)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(rkBarcodeDevices))
            {
                return key != null && key.GetValue(strDevicePrinterPort) != null;
            }
        }

        public void AddDevice(string strDevicePrinterPort)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(rkBarcodeDevices))
            {
                key.SetValue(strDevicePrinterPort, 1, RegistryValueKind.DWord);
            }
        }

        public void RemoveDevice(string strDevicePrinterPort)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(rkBarcodeDevices, true))
            {
                key?.DeleteValue(strDevicePrinterPort, false);
            }
        }
    }
}
