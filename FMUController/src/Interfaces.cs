/*
 * Contracts through which the facade reaches settings, printer discovery, the saved printer list,
 * barcode procedures and version data. The facade holds only these types; it creates the concrete
 * classes during Initialize and wires discovery events back to its own handlers. DiscoveryUtility
 * implements IDiscoverPrinters and BarcodeRegistryData implements IBarcodeData.
 */
using FMUDataModel;
using FMUSnmpUtil;
using System;

namespace FMUController
{
    public interface IAppSettings
    {
        bool IsBarcodeEnabled { get; }
        bool IsLogEnabled { get; }
        bool IsTelemetryEnabled { get; }
        bool IsProductionTelemetry { get; }
        string TelemetryKey { get; }
    }

    public interface IDiscoverPrinters
    {
        bool AutoExtendNetworkSearch { get; set; }
        void SetSNMPv3Credentials(SNMPV3Info snmpV3Info);
        /// <summary>
        /// Both handlers receive the implementer as sender. The single-device handler gets the new
        /// PrinterData as its object argument; the complete handler gets EventArgs.Empty.
        /// </summary>
        void EventHandleMethods(EventHandler<object> singleDeviceDiscoverEvent, EventHandler<object> discoveryCompleteEvent);
        void DiscoverPrinters();
        void DiscoverPrinters(string strSubnet, string strGateway);
        /// <summary>
        /// In DiscoveryUtility, this returns true only when the device answers and has a profile.
        /// The printer is replaced only in that case, and the discovered list is left unchanged.
        /// </summary>
        bool AddPrinter(string strIPAddress, ref PrinterData printer);
        PrinterListData GetDiscoveredPrinterList();
        void StopPrinterDiscovery();
    }

    public interface IPersistentPrinters
    {
        bool AddPrinter(ref PrinterData pPrinter);
        PrinterListData GetPersistentPrinterList();
        bool RemovePrinter(ref PrinterData printer);
        void UpdateFontListData(string pIPAddress, FontListData pFontList);
    }

    public interface IBarCodeUtility
    {
        bool IsInstalled(PrinterData pPrinterData);
        bool Install(PrinterData pPrinterData);
        bool Delete(PrinterData pPrinterData);
        bool TestPrint(PrinterData pPrinterData);
    }

    public interface IBarcodeData
    {
        /// <summary>
        /// The key is a printer port, either an IP address or a port name, stored as a registry
        /// value name.
        /// </summary>
        bool IsInstalled(string strDevicePrinterPort);
        void AddDevice(string strDevicePrinterPort);
        void RemoveDevice(string strDevicePrinterPort);
    }

    public interface IVersionData
    {
        string GetCurrentVersion();
    }

    public interface IPersistentStore<T>
    {
        string FileName { get; set; }
        T Read();
        void Write(T data);
    }

    public interface IPrinterProfileInfo
    {
        PrinterProfileData GetData(string sysObjId);
    }
}
