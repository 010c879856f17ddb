/*
 * Gives the UI one object for printer discovery, saved printers, fonts and barcodes, wiring
 * together DiscoveryUtility, FontUtility, PersistentPrinters and BarCodeUtility. Initialize must
 * run first. It builds the settings and the logger, reads SNMPv3 credentials from the current
 * user's registry and decrypts the two passwords, then creates the helpers and subscribes to
 * discovery events. Discovery results pass through OnDiscoveredSinglePrinter, which marks printers
 * already in the saved list before re-raising them on this object's public events. Reading fonts
 * stores the result on the saved printer, and adding a font first drops that printer's cached font
 * list.
 */
using FMUDataModel;
using FMUSnmpUtil;
using Microsoft.Win32;
using System;
using System.IO;

namespace FMUController
{
    public class FMURoot
    {
        public bool _bApplicationLoading { get; set; }
        private IDiscoverPrinters _discUtility;
        private FontUtility _fontUtility;
        /// <summary>
        /// The saved printers. They are used to mark discovered or added printers as Saved, to find
        /// the low-end flag, and to store font lists.
        /// </summary>
        private IPersistentPrinters _persistentPrinter;
        private IBarCodeUtility _barcodeUtility;
        private IAppSettings _appConfig;
        /// <summary>
        /// Initialize shares this one instance with discovery, fonts and persistence, so changing
        /// its fields affects all three.
        /// </summary>
        private SNMPV3Info _snmpV3Info;
        public EncryptionUtility _encryptionUtility;

        /// <summary>
        /// Re-raised with this FMURoot as sender. Printers already in the saved list arrive marked
        /// Saved.
        /// </summary>
        public event EventHandler<object> DiscoveredDevice;
        public event EventHandler<object> PrinterDiscoveryComplete;

        /// <summary>
        /// Entry point for any app implementation to work with application service layer components
        /// Prepares the environment.
        /// </summary>
        public bool Initialize()
        {
            this._bApplicationLoading = true;
            // ComposeObjects must run before InitializeLogger, which reads IsLogEnabled from
            // _appConfig. Both run outside the try, so a failure there is thrown to the caller
            // instead of returning false.
            this.ComposeObjects();
            this.InitializeLogger();
            // Returns false when a step in the try throws; the exception is logged.
            bool bInitializedStatus = true;
            // Set the current directory to location of the module, so that we can load strings.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);

            try
            {
                // Registry.GetValue with a full key path returns the given default when the value
                // is missing, and null when the key itself does not exist.
                const string rkRoot = @"HKEY_CURRENT_USER\Software\Obrefen\Obrefen Font Management Utility";
                this._encryptionUtility = new EncryptionUtility();
                this._snmpV3Info = new SNMPV3Info();
                this._snmpV3Info.SetAuthenticationAndEncryption((string)Registry.GetValue(rkRoot, "AuthenticationEncryption", "MD5 / DES"));
                this._snmpV3Info.UserName = (string)Registry.GetValue(rkRoot, "UserName", "");
                // Passwords are stored as binary values. A missing value passes null to
                // AES_Decryption, and any exception from there ends in the catch, so Initialize
                // returns false.
                byte[] authPasswordEncrypted = (byte[])Registry.GetValue(rkRoot, "AuthenticationPassword", null);
                _snmpV3Info.AuthPassword = this._encryptionUtility.AES_Decryption(authPasswordEncrypted);

                byte[] privacyPasswordEncrypted = (byte[])Registry.GetValue(rkRoot, "PrivacyPassword", null);
                _snmpV3Info.PrivacyPassword = this._encryptionUtility.AES_Decryption(privacyPasswordEncrypted);

                // Auto-extend starts off; DiscoverDevice(bool) sets it before each broadcast
                // search.
                this._discUtility = new DiscoveryUtility(_snmpV3Info, false);
                this._fontUtility = new FontUtility();
                this._persistentPrinter = new PersistentPrinters(_snmpV3Info);
                this._barcodeUtility = new BarCodeUtility();


                // give the fontUtility object its snmpCredentials info, when it later connects to a printer to get a font list
                this._fontUtility.SetSNMPv3Credentials(_snmpV3Info);

                // Routes discovery events through the private handlers below, so subscribers only
                // ever see FMURoot as sender.
                this._discUtility.EventHandleMethods(this.OnDiscoveredSinglePrinter, this.OnDiscoveryComplete);
                Telemetry.Instance.TrackRunEvent();
                Logger.Log("FMU Application Logger Initialized", Logger.Severity.Info);
            }
            catch (Exception objExc)
            {
                Logger.Log(objExc);
                bInitializedStatus = false;
            }
            return bInitializedStatus;
        }

        /// <summary>
        /// Only creates the app settings, reading them through ConfigParser.
        /// </summary>
        private void ComposeObjects()
        {
            this._appConfig = new AppSettings(new FMUDataModel.ConfigParser());
        }

        private void InitializeLogger()
        {
            // The log goes under the Obrefen folder in the roaming application data path; the
            // trailing backslash is part of the folder string passed to the logger.
            string strUserData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string strLogFileName = strUserData + @"\Obrefen\";

            // Initialize logger with default settings.
            Logger.SetLogFile(strLogFileName, "FMU", null, "log", null, null, true, false, true, "    ");

            // The log file is always configured, but logging only starts when the settings enable
            // it.
            if (this._appConfig.IsLogEnabled)
            {
                Logger.StartLogging();
            }

            Logger.Log("Current Directory of application is set to " + Directory.GetCurrentDirectory(), Logger.Severity.Info);
        }

        /// <summary>
        /// Clears the shared discovered list first, so earlier results are gone and IP duplicate
        /// suppression starts fresh.
        /// </summary>
        public void DiscoverDevice(bool autoExtendSearch)
        {
            this.GetDiscoveredPrinterList().Clear();
            this._discUtility.AutoExtendNetworkSearch = autoExtendSearch;
            this._discUtility.DiscoverPrinters();
        }

        /// <summary>
        /// Subnet search. It clears the list the same way but does not touch
        /// AutoExtendNetworkSearch.
        /// </summary>
        public void DiscoverDevice(string strSubnet, string sGateway)
        {
            this.GetDiscoveredPrinterList().Clear();
            this._discUtility.DiscoverPrinters(strSubnet, sGateway);
        }

        /// <summary>
        /// Verifies and builds the printer through DiscoveryUtility, then marks it Saved only if
        /// its IP is already in the saved list.
        /// </summary>
        public bool AddPrinter(string strIPAddress, ref PrinterData printer)
        {
            if (this._discUtility.AddPrinter(strIPAddress, ref printer))
            {
                if (this._persistentPrinter.GetPersistentPrinterList().GetPrinterData(strIPAddress) != null)
                {
                    printer.SavedState = PrinterData.UserSavedState.Saved;
                }
                return true;
            }
            return false;
        }

        public void StopDeviceDiscovery()
        {
            this._discUtility.StopPrinterDiscovery();
        }

        public PrinterListData GetDiscoveredPrinterList()
        {
            return this._discUtility.GetDiscoveredPrinterList();
        }

        public PrinterListData GetPrinterList()
        {
            return this._persistentPrinter.GetPersistentPrinterList();
        }

        /// <summary>
        /// Marks the printer Saved and sends the telemetry install event before persisting,
        /// whatever PersistentPrinters.AddPrinter then returns.
        /// </summary>
        public bool AddPrinter(PrinterData pPrinter)
        {
            pPrinter.SavedState = FMUDataModel.PrinterData.UserSavedState.Saved;
            Telemetry.Instance.TrackInstallEvent(true, pPrinter.ModelName, "Obrefen Font Managment Utility", "15");
            return (this._persistentPrinter.AddPrinter(ref pPrinter));
        }

        /// <summary>
        /// A failed read yields an empty list, and that empty list is still written to the saved
        /// printer's font data.
        /// </summary>
        public FontListData GetFontList(string ipAddress, bool cacheFlag = false)
        {
            FontListData oList = this.ReadPrinterFonts(ipAddress, cacheFlag);
            this._persistentPrinter.UpdateFontListData(ipAddress, oList);

            return oList;
        }

        /// <summary>
        /// Returns true only when the printer reports at least one font and none matches the name,
        /// PDL type and subtype. Example: looking for a PCL font whose subtype differs from every
        /// listed one gives true; an empty list, including one from a failed read, gives false.
        /// </summary>
        public bool IsFontRemoved(String ipAddress, FontData pFontData)
        {
            FontListData oList = this.GetFontList(ipAddress);
            if(oList.Count == 0) return false;
            this._persistentPrinter.UpdateFontListData(ipAddress, oList);
            foreach (FontData pFont in oList)
            {
                if (pFont.FontName == pFontData.FontName && pFont.PDLType == pFontData.PDLType)
                {
                    if(pFont.PDLSubType == pFontData.PDLSubType)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The printer record comes from the saved list and is null when the address was never
        /// saved; it is passed on as it is.
        /// </summary>
        public int DeleteFont(string ipAddress, FontData pFontData)
        {
            PrinterData printer = this._persistentPrinter.GetPersistentPrinterList().GetPrinterData(ipAddress);
            return this._fontUtility.DeleteFont(ipAddress, pFontData,printer);
        }

        public FontFilesList GetFontNamesInFolder(string strFolderPath, ref PrinterData oPrinterData)
        {
            return this._fontUtility.GetFontNames(strFolderPath, ref oPrinterData);
        }

        public string Version()
        {
            IVersionData verData = new VersionData();
            return verData.GetCurrentVersion();
        }

        //============
        //Private
        //============
        private FontListData ReadPrinterFonts(string ipAddress, bool Clearcacheflag = false)
        {
            // Starts from an empty list, so any exception returns it after logging, including the
            // one thrown when the address is not in the saved list.
            FontListData os = new FontListData();
            try
            {
                bool isLowEndDevice = this._persistentPrinter.GetPersistentPrinterList().GetPrinterData(ipAddress).isLowEndDevice();
                // The low-end flag is taken from the saved printer record and decides how
                // FontUtility reads the fonts.
                os = this._fontUtility.ReadPrinterFonts(ipAddress, 0, 0, 0, Clearcacheflag, isLowEndDevice);
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
            }
            return os;
        }

        /// <summary>
        /// Does nothing when there are no subscribers. The object argument is cast to PrinterData,
        /// which is what DiscoveryUtility sends.
        /// </summary>
        private void OnDiscoveredSinglePrinter(object sender, object e)
        {
            if (this.DiscoveredDevice != null)
            {
                PrinterData oPrinter = (PrinterData)e;

                if (this._persistentPrinter.GetPersistentPrinterList().GetPrinterData(oPrinter.IPAddress) != null)
                {
                    oPrinter.SavedState = PrinterData.UserSavedState.Saved;
                }
                this.DiscoveredDevice(this, oPrinter);
            }

        }

        private void OnDiscoveryComplete(object sender, object e)
        {
            if (this.PrinterDiscoveryComplete != null)
            {
                this.PrinterDiscoveryComplete(this, EventArgs.Empty);
            }
        }

        public bool GetBarCodeInstalledStatus(PrinterData pPrinter)
        {
            return this._barcodeUtility.IsInstalled(pPrinter);
        }

        /// <summary>
        /// Refused only when HDD and flash are both absent and the profile's SupportFlashIfNoHDD is
        /// 1. For example, HDD false, flash true and flag 1 is allowed, and with any other flag
        /// value flash is not considered.
        /// </summary>
        public bool DoBarCodeOperation(PrinterData pPrinter, FMUDataModel.EnumCollection.BarcodeOperation eOperation, bool bPrint = false)
        {
            if (pPrinter.HDDSupport == false && pPrinter.SupportFlashIfNoHDD == 1 && pPrinter.FlashSupport == false)
            {
                Logger.Log("Barcode operation is not permitted since device doesn't have HDD Support", Logger.Severity.Info);
                return false;
            }

            bool bStatus = false;
            // TEST_PRINT matches no case here, so bStatus stays false until the print step below.
            switch (eOperation)
            {
                case FMUDataModel.EnumCollection.BarcodeOperation.INSTALL:
                    {
                        bStatus = this._barcodeUtility.Install(pPrinter);
                        break;
                    }
                case FMUDataModel.EnumCollection.BarcodeOperation.DELETE:
                    {
                        bStatus = this._barcodeUtility.Delete(pPrinter);
                        break;
                    }
            }

            // Test print will be fired only when Install/Test Print is chosen
            if (eOperation == FMUDataModel.EnumCollection.BarcodeOperation.TEST_PRINT || bPrint == true)
            {
                // After an install or delete, both steps must succeed.
                bool bPrintStatus = this._barcodeUtility.TestPrint(pPrinter);
                // Example: INSTALL succeeds with bPrint true but the print fails, giving false.
                // DELETE with bPrint true also prints after deleting.
                bStatus = (eOperation == FMUDataModel.EnumCollection.BarcodeOperation.TEST_PRINT) ? bPrintStatus : (bStatus && bPrintStatus);
            }

            return bStatus;

        }

        public bool IsBarCodeEnabled()
        {
            return this._appConfig.IsBarcodeEnabled;
        }

        public bool IsAddDeleteFontSupported(PrinterData oPrinter)
        {
            return this._fontUtility.IsAddDeleteFontSupported(oPrinter);
        }

        public bool GetFontType(ref FontData fontData)
        {
            return this._fontUtility.GetFontType(fontData.FontFilePath, ref fontData);
        }
        
        /// <summary>
        /// The cached font list is removed first, so the next read fetches the list from the
        /// printer. Low-end devices take a separate AddFont path whose result is cast to the error
        /// enum.
        /// </summary>
        public FontUtility.eFontErrorCode AddFont(PrinterData oPrinter, FontData oFont)
        {
            FontUtility.Cache.RemoveFontList(oPrinter.IPAddress);
            if(oPrinter.isLowEndDevice())
            {
                return (FontUtility.eFontErrorCode)this._fontUtility.AddFont(oPrinter, oFont);
            }


            FontUtility.eFontErrorCode eStatus;
            //PS and PCL
            if (oFont.TargetPDLType == FontData.SupportedPDLType.PSANDPCL && oFont.PDLType == FontData.SupportedPDLType.TTF)
            {
                FontUtility.eFontErrorCode ePSStatus = this._fontUtility.SendFontToPrinter(oPrinter, oFont, false, "", FontData.SupportedPDLType.PS);
                FontUtility.eFontErrorCode ePCLStatus = this._fontUtility.SendFontToPrinter(oPrinter, oFont, false, "", FontData.SupportedPDLType.PCL);
                // The two codes are OR-ed, so a flag set by either send survives in the combined
                // result.
                eStatus = ePSStatus | ePCLStatus;
            }
            //PS
            else if (oFont.TargetPDLType == FontData.SupportedPDLType.PS)
            {
                eStatus = this._fontUtility.SendFontToPrinter(oPrinter, oFont, false, "", FontData.SupportedPDLType.PS);
            }
            //PCL
            else if (oFont.TargetPDLType == FontData.SupportedPDLType.PCL)
            {
                eStatus = this._fontUtility.SendFontToPrinter(oPrinter, oFont, false, "", FontData.SupportedPDLType.PCL);
            }

            else
            {
                // Any other target goes through the overload that names no PDL type.
                eStatus = this._fontUtility.SendFontToPrinter(oPrinter, oFont, false);
            }

            return eStatus;
        }

        /// <summary>
        /// Same send path with the export flag set and the file path given, so output goes to the
        /// file. FontTypeFlag defaults to EMPTY.
        /// </summary>
        public FontUtility.eFontErrorCode ExportFontListToFile(PrinterData oPrinter, FontData oFont, string strFilePath, FontData.SupportedPDLType FontTypeFlag = FontData.SupportedPDLType.EMPTY)
        {
            return this._fontUtility.SendFontToPrinter(oPrinter, oFont, true, strFilePath, FontTypeFlag);
        }

        /// <summary>
        /// Removes by position in the saved list but clears the cache by address, so the caller
        /// must pass an index and IP that belong to the same printer.
        /// </summary>
        public void RemovePrinter(int index, string IPAddress)
        {
            this.GetPrinterList().RemoveAt(index);
            FontUtility.Cache.RemoveFontList(IPAddress);
        }

        public void UpdateSNMPV3Info(SNMPV3Info snmpv3Info)
        {
            // Only fonts and discovery get the new instance. PersistentPrinters keeps the one it
            // was given in Initialize.
            this._snmpV3Info = snmpv3Info;

            this._fontUtility.SetSNMPv3Credentials(_snmpV3Info);
            this._discUtility.SetSNMPv3Credentials(_snmpV3Info);
        }

        /// <summary>
        /// Returns the live instance, so changes made by the caller reach every helper that shares
        /// it.
        /// </summary>
        public SNMPV3Info GetSNMPV3Info()
        {
            return this._snmpV3Info;
        }
    }
}
