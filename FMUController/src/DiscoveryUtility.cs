/*
 * Finds networked printers through a DeviceDiscovery object and turns each reported device into a
 * PrinterData record, keeping only devices whose SNMP sysObjId has an entry in
 * PrinterProfileDictionary. DiscoverPrinters starts a broadcast or subnet search on a background
 * thread. DeviceDiscovery reports back through DiscoveryCallback, which builds the record, adds it
 * to the shared PrinterListData once per IP address, and raises the private events that callers
 * subscribe to through EventHandleMethods. AddPrinter runs the same build steps for one address
 * but does not add it to the list. Both paths build in a fixed order: basic SNMP fields, then
 * GetDetailedPrinterInfo, SetPrinterDetailsInfo, and finally FillMissingValues from the profile.
 */
using FMUDataModel;
using FMUSnmpUtil;
using System;
using System.Management;
using System.Net;
using System.Threading;
namespace FMUController
{
    public class DiscoveryUtility : IDiscoverPrinters, IDisposable
    {
        /// <summary>
        /// The active discovery engine. A new one replaces it each time a search starts while none
        /// is running, and AddPrinter also uses it to verify a single IP address.
        /// </summary>
        private DeviceDiscovery _deviceDiscovery;
        /// <summary>
        /// Printers found so far, looked up by IP address. DiscoveryCallback appends to it, and
        /// GetDiscoveredPrinterList hands out this same instance, so clearing it there also clears
        /// it here.
        /// </summary>
        private PrinterListData _listPrinterData;
        /// <summary>
        /// Profiles keyed by sysObjId. A device whose ID has no entry is ignored by discovery and
        /// rejected by AddPrinter.
        /// </summary>
        private PrinterProfileDictionary _dictPrinterProfileData;
        /// <summary>
        /// True when the search was started by the subnet overload. StopPrinterDiscovery then also
        /// asks DeviceDiscovery to stop its extended-search task.
        /// </summary>
        private bool _isAdvancedSearch = false;
        /// <summary>
        /// Credentials handed to each new DeviceDiscovery and to the PrintingDevice built in
        /// AddPrinter.
        /// </summary>
        private SNMPV3Info _snmpV3Info;

        /// <summary>
        /// Thread of the latest search. Each DiscoverPrinters call overwrites it, so
        /// StopPrinterDiscovery only reaches the most recent thread.
        /// </summary>
        private Thread _discoveryThread;

        /// <summary>
        /// Builds with no SNMPv3 credentials and with auto-extend off.
        /// </summary>
        public DiscoveryUtility() : this(null, false)
        {
        }

        /// <summary>
        /// Creates its own empty profile dictionary and printer list. The DeviceDiscovery made here
        /// is replaced when a search starts with none running.
        /// </summary>
        public DiscoveryUtility(SNMPV3Info snmpV3Info, bool AutoExtendSearch)
        {
            this.AutoExtendNetworkSearch = AutoExtendSearch;
            _snmpV3Info = snmpV3Info;
            _dictPrinterProfileData = new PrinterProfileDictionary();
            _listPrinterData = new PrinterListData();
            _deviceDiscovery = new DeviceDiscovery(snmpV3Info);
        }

        /// <summary>
        /// Both DiscoverPrinters overloads read this to decide whether to build a fresh
        /// DeviceDiscovery or reuse the running one.
        /// </summary>
        public bool IsDiscoveringPrinters { get; private set; }

        public bool AutoExtendNetworkSearch { get; set; }

        /// <summary>
        /// Raised once for each newly added printer, with the PrinterData as the argument. Because
        /// the events are private, handlers can only be attached through EventHandleMethods.
        /// </summary>
        private event EventHandler<object> DiscoveredDevice;
        private event EventHandler<object> PrinterDiscoveryComplete;

        /// <summary>
        /// Only stores the credentials. AddPrinter uses them on its next call, while a running
        /// DeviceDiscovery keeps the ones it was built with.
        /// </summary>
        public void SetSNMPv3Credentials(SNMPV3Info snmpV3Info)
        {
            _snmpV3Info = snmpV3Info;
        }

        /// <summary>
        /// Each call adds handlers and none are removed, so registering the same delegates twice
        /// makes each one fire twice per event.
        /// </summary>
        public void EventHandleMethods(EventHandler<object> singleDeviceDiscoverEvent,EventHandler<object> discoveryCompleteEvent)
        {
            this.DiscoveredDevice += singleDeviceDiscoverEvent;
            this.PrinterDiscoveryComplete += discoveryCompleteEvent;
        }

        /// <summary>
        /// Entry point handed to DeviceDiscovery.Initialize. A completion report ends the search;
        /// any other report is treated as one found device.
        /// </summary>
        public void DiscoveryCallback(DiscoveryCallbackType eType, PrintingDevice oDeviceFound)
        {
            // Completion is checked first, so for this type oDeviceFound is ignored even when it
            // is not null.
            if (eType == DiscoveryCallbackType.DISCOVERY_COMPLETE)
            {
                this.IsDiscoveringPrinters = false;
                if (this.PrinterDiscoveryComplete != null)
                {
                    this.PrinterDiscoveryComplete(this, EventArgs.Empty);
                }
                return;
            }

            // A null device with any other callback type is dropped without notice.
            if (oDeviceFound != null)
            {
                string strIP = oDeviceFound.GetIPAddress();
                string strName = oDeviceFound.GetName();
                string strModel = oDeviceFound.GetProduct();
                string sSysObjId = oDeviceFound.GetSysObjId();

                PrinterProfileData oProfileData;
                // A device whose sysObjId has no profile is returned here, before any detail
                // query, and is never listed or announced.
                if (!this._dictPrinterProfileData.TryGetValue(sSysObjId, out oProfileData))
                {
                    // not a supported Obrefen printer.
                    return ;
                }

                // Duplicates are suppressed by IP: a second report for an address already in the
                // list is ignored, even if its name or model has changed.
                if (this._listPrinterData.GetPrinterData(strIP) == null)
                {
                    PrinterData printer = new PrinterData()
                    {
                        PrinterQueueName = strName,
                        ModelName = strModel,
                        SysObjId = sSysObjId,
                        IPAddress = strIP
                    };

                    // The detailed SNMP query runs only for new, supported devices;
                    // SetPrinterDetailsInfo checks IsPrinterDetailsAvailable on its result.
                    oDeviceFound.GetDetailedPrinterInfo();
                    this.SetPrinterDetailsInfo(oDeviceFound, ref printer);
                    // Profile values are applied last, so the profile's model name can replace the
                    // SNMP product name only after SetPrinterDetailsInfo has matched models on the
                    // SNMP name.
                    this.FillMissingValues( ref printer);
                    // The printer is added before the event fires, so handlers that read the list
                    // already see it.
                    this._listPrinterData.Add(printer);

                    if (DiscoveredDevice != null)
                    {
                        DiscoveredDevice(this, printer);
                    }
                }
            }
        }


        /// <summary>
        /// Copies the per-model settings from the profile onto the record. If the sysObjId has no
        /// profile, the record is left unchanged.
        /// </summary>
        private void FillMissingValues(ref PrinterData printer)
        {
            PrinterProfileData oProfileData;
            if (!this._dictPrinterProfileData.TryGetValue(printer.SysObjId, out oProfileData))
            {
                // not a supported Obrefen printer.
                return ;
            }
 
            printer.nNameIndex = oProfileData.FontNameIndex;
            printer.nPCLList = oProfileData.PCLList;
            printer.PCLFontID = oProfileData.PCLFontID;
            printer.lPort9100 = oProfileData.Port9100;
            printer.MimicPath = oProfileData.Mimic;
            printer.PCLMacro = oProfileData.PCLMacro;
            // Every printer built through this method is marked as network-connected.
            printer.nConnectivity = (int)ConnectivityType.CONNECTIVITY_NETWORK;
            printer.PCLFormat16Support = Convert.ToBoolean(oProfileData.PCLFormat16);
            printer.SupportFlashIfNoHDD = oProfileData.SupportFlashIfNoHDD;
            string modelValue = "0";
            // The profile model name wins only when it is longer than one character. For example,
            // "0", "" or "X" keep the SNMP model, while "AB12" replaces it.
            if ((oProfileData.ModelNameFromProfile.Length > modelValue.Length) && (0 != oProfileData.ModelNameFromProfile.CompareTo(modelValue)))
            {
                printer.ModelName = oProfileData.ModelNameFromProfile;
            }
        }

        /// <summary>
        /// While a search is running, the existing DeviceDiscovery is kept and initialized again.
        /// Only a new search builds one, so credentials set through SetSNMPv3Credentials apply from
        /// the next new search. The broadcast search runs on its own thread, whatever
        /// AutoExtendNetworkSearch is. IsDiscoveringPrinters is cleared by the COMPLETE callback or
        /// by StopPrinterDiscovery.
        /// </summary>
        public void DiscoverPrinters()
        {
            if (!this.IsDiscoveringPrinters)
            {
                this._deviceDiscovery = new DeviceDiscovery(this._snmpV3Info);
                this._isAdvancedSearch = false;
            }

            this._deviceDiscovery.Initialize(this.DiscoveryCallback);
            // StartDiscovery runs on the new thread, so the caller returns at once; results arrive
            // later through DiscoveryCallback.
            this._discoveryThread = new Thread(() =>
            {
                this._deviceDiscovery.StartDiscovery();
            }
                );
            this._discoveryThread.Start();

            this.IsDiscoveringPrinters = true;
        }

        /// <summary>
        /// In the subnet search, Initialize runs only when a fresh DeviceDiscovery is built. A call
        /// made during a running search reuses the engine as it is and leaves _isAdvancedSearch
        /// unchanged.
        /// </summary>
        public void DiscoverPrinters(string strSubnet, string strGateway)
        {
            if (!this.IsDiscoveringPrinters)
            {
                this._deviceDiscovery = new DeviceDiscovery(this._snmpV3Info);
                this._deviceDiscovery.Initialize(this.DiscoveryCallback);
                this._isAdvancedSearch = true;
            }

            this._discoveryThread = new Thread(() =>
            {
                // The subnet and gateway strings are passed through without any check here.
                this._deviceDiscovery.ExtendSearchToNetwork(strSubnet, strGateway);
            }
                );
            this._discoveryThread.Start();

            this.IsDiscoveringPrinters = true;

        }

        /// <summary>
        /// Verifies one address and builds its record the same way DiscoveryCallback does, without
        /// adding it to the discovered list or raising DiscoveredDevice. It returns false when the
        /// address does not verify or has no profile, and in both cases printer keeps the value the
        /// caller passed.
        /// </summary>
        public bool AddPrinter(string strIPAddress, ref PrinterData printer)
        {
            // Uses the stored credentials directly, so a SetSNMPv3Credentials call takes effect
            // here before any new search.
            PrintingDevice oDeviceFound = new PrintingDevice(strIPAddress, _snmpV3Info);
            // The device is passed by ref, so the fields below are read from whatever object
            // VerifyPrinterIP leaves in oDeviceFound.
            bool bFound = this._deviceDiscovery.VerifyPrinterIP(ref oDeviceFound);
            if (bFound)
            {
                string strName = oDeviceFound.GetName();
                string strModel = oDeviceFound.GetProduct();
                string sSysObjId = oDeviceFound.GetSysObjId();

                PrinterProfileData oProfileData;
                if (!this._dictPrinterProfileData.TryGetValue(sSysObjId, out oProfileData))
                {
                    // not a supported Obrefen printer.
                    return false;
                }

                // The printer is replaced rather than updated, so values the caller had set on it
                // are lost.
                printer = new PrinterData()
                {
                    PrinterQueueName = strName,
                    ModelName = strModel,
                    SysObjId = sSysObjId,
                    IPAddress = strIPAddress
                };

                oDeviceFound.GetDetailedPrinterInfo();
                this.SetPrinterDetailsInfo(oDeviceFound, ref printer);
                this.FillMissingValues(ref printer);
            }

            return bFound;
        }

        /// <summary>
        /// Sets language and storage flags from the detailed SNMP data, then overrides them for
        /// model families matched as substrings of ModelName. When details are unavailable it does
        /// nothing, and the flags keep their PrinterData defaults.
        /// </summary>
        private void SetPrinterDetailsInfo(PrintingDevice oDeviceFound, ref PrinterData printer)
        {
            if (oDeviceFound.IsPrinterDetailsAvailable())
            {
                printer.PSSupport = oDeviceFound.GetPSSupport();
                printer.PCLSupport = oDeviceFound.GetPCLSupport();
                printer.XPSSupport = oDeviceFound.GetXPSSupport();
                printer.RAMSupport = oDeviceFound.GetRAMDiskSupport();
                printer.HDDSupport = oDeviceFound.GetHDDSupport();

                printer.FlashSupport = oDeviceFound.GetFlashSupport();
                // With neither HDD nor flash, PS and PCL are both cleared before the model rules
                // run.
                if (printer.HDDSupport == false && printer.FlashSupport == false)
                {
                    printer.PSSupport = false;
                    printer.PCLSupport = false;
                }
                // For 7030, HDD/XPS value arrives as disabled. So implementing a workaround for now.
                if (printer.ModelName.IndexOf("B7030") > -1 ||
                    printer.ModelName.IndexOf("B7035") > -1 ||
                    printer.ModelName.IndexOf("B7025") > -1 ||
                    printer.ModelName.IndexOf("C400") > -1 ||
                    printer.ModelName.IndexOf("C405") > -1 ||
                    printer.ModelName.IndexOf("B7025") > -1 ||
                    printer.ModelName.IndexOf("C500") > -1 ||
                    printer.ModelName.IndexOf("C505") > -1 ||
                    printer.ModelName.IndexOf("C600") > -1 ||
                    printer.ModelName.IndexOf("C605") > -1 ||
                    printer.ModelName.IndexOf("B605") > -1 ||
                    printer.ModelName.IndexOf("B610") > -1 ||
                    printer.ModelName.IndexOf("B615") > -1 ||
                    printer.ModelName.IndexOf("B600") > -1 ||
                    printer.ModelName.IndexOf("C7000") > -1 ||
                    printer.ModelName.IndexOf("C7020") > -1 ||
                    printer.ModelName.IndexOf("C7025") > -1 ||
                    printer.ModelName.IndexOf("C7035") > -1 ||
                    printer.ModelName.IndexOf("C8000") > -1 ||
                    printer.ModelName.IndexOf("C9000") > -1 )
                {
                    // For the first model list, HDD support comes from the HDD index lookup
                    // instead of GetHDDSupport. Example: HDD false, flash false and HDDIndexFound
                    // false gives PS false, and PCL is re-read from the device, which undoes the
                    // PCL reset above.
                    printer.HDDSupport = oDeviceFound.GetHDDIndexFound();
                    if (printer.HDDSupport == false)
                    {
                        printer.PSSupport = false;
                        printer.PCLSupport = oDeviceFound.GetPCLSupport();
                    }
                }
                else if (printer.ModelName.IndexOf("B400") > -1 || printer.ModelName.IndexOf("B405") > -1)
                {
                    // For these two models the same rule applies, but storage comes from the SSD
                    // index lookup.
                    printer.HDDSupport = oDeviceFound.GetSSDIndexFound();
                    if (printer.HDDSupport == false)
                    {
                        printer.PSSupport = false;
                        printer.PCLSupport = oDeviceFound.GetPCLSupport();
                    }
                }
                else if (printer.ModelName.IndexOf("6510") > -1 || printer.ModelName.IndexOf("6515") > -1)
                {
                    // Turn off PS support for 6510/6515.
                    printer.PSSupport = false;
                    // PCL is re-read here as well, so for these models it follows the device even
                    // when the no-storage rule cleared it. Matching is by IndexOf, so any model
                    // name containing "6510" falls into this branch.
                    printer.PCLSupport = oDeviceFound.GetPCLSupport();
                }
            }
        }

        /// <summary>
        /// Returns the live list, not a copy. A caller that clears it also resets duplicate
        /// suppression in DiscoveryCallback.
        /// </summary>
        public PrinterListData GetDiscoveredPrinterList()
        {
            return this._listPrinterData;
        }

        /// <summary>
        /// The search thread, broadcast or subnet, is aborted and joined whenever one was started.
        /// IsDiscoveringPrinters is cleared in every case.
        /// </summary>
        public void StopPrinterDiscovery()
        {
            // The thread is null only if no search ever started. After that it stays set, so a
            // later stop also aborts and joins a thread that has already finished.
            if (this._discoveryThread != null)
            {
                if (this._isAdvancedSearch)
                {
                    // For subnet searches, DeviceDiscovery is asked to stop its extended-search
                    // task before the thread is aborted.
                    this._deviceDiscovery.StopExtendSearchAsyncTask();
                }

                this._discoveryThread.Abort("User Cancel Discovery");
                // Allow thread to exit.
                this._discoveryThread.Join();
                if (this._discoveryThread.IsAlive == true)
                {
                    Logger.Log("User cancel discovery is not ended properly", Logger.Severity.Info);
                }
            }
            this.IsDiscoveringPrinters = false;
        }

        public void Dispose()
        {
        }
    }
}
