/*
 * Holds one printer's network, SNMP, language and storage details as a serializable record and
 * tells bound listeners when its selection or status changes. The constructor sets a starting
 * state, an empty font list and a default picture path. PrinterStatus and IsPrinterSelected each
 * raise PropertyChanged through OnPropertyChanged, and only when the value actually changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;

namespace FMUDataModel
{
    [Serializable]
    public class PrinterData : INotifyPropertyChanged
    {
        public PrinterData()
        {
            // The constructor assigns SavedState directly instead of going through PrinterStatus,
            // so this starting Click value raises no change event.
            SavedState = UserSavedState.Click;
            // Creating the font list here lets InstalledFontCount read FontsCount on a new
            // instance without a null list.
            FontList = new FontListData();
            // Builds the default picture path from the local path of the executing assembly's
            // CodeBase directory plus the PrinterMimic subfolder.
            MimicPath = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath) + "\\PrinterMimic\\Mimic_XX_Obrefen_48x48.png";
        }
        public string IPAddress { get; set; }
        public string ModelName { get; set; }
        public string SysObjId { get; set; }
        public string PrinterQueueName { get; set; }
        public string sPrinterCustomName { get; set; }
        public string sPrinterPortName { get; set; }
        public string sSNMPCommunityRead { get; set; }
        public string sSNMPCommunityWrite { get; set; }
        public string sSNMPCommunityTrap { get; set; }

        public string HostName { get; set; }
        public long lPort9100 { get; set; }

        public int SupportedStorageType { get; set; }
        public int SupportedPDLType { get; set; }
        public long eSupportedSNMPLevel { get; set; }
        public int nPCLList { get; set; }
        public int nNameIndex { get; set; }
        public int nFlashIndex { get; set; }
        public int PCLFontID { get; set; }
        public int PCLMacro { get; set; }
        public int nConnectivity { get; set; }
        private int nDC200SeriesDeivce { get; set; }
        private int nRAMDownload { get; set; }

        public bool IsObrefenProduct { get; set; }
        public bool PCLSupport { get; set; }
        public bool PSSupport { get; set; }
        public bool XPSSupport { get; set; }
        public bool HDDSupport { get; set; }
        public bool RAMSupport { get; set; }
        public bool FlashSupport { get; set; }
        public int SupportFlashIfNoHDD { get; set; }

        public UserSavedState SavedState { get; set; }

        public bool PCLFormat16Support { get; set; }
        
        public string MimicPath { get; set; }
        public bool PJLFileAccessAlertRequired { get; set; }

        /// <summary>
        /// Lowercases the model name and matches it as a substring, so "XX C410dn" gives true. A
        /// null ModelName gives false.
        /// </summary>
        public bool isLowEndDevice()
        {
            if (this.ModelName != null)
            {
                if (ModelName.ToLower().Contains("b410") || ModelName.ToLower().Contains("c410")) return true;
            }
            return false;
        }

        public int InstalledFontCount
        {
            get { return this.FontList.FontsCount; }
        }

        public FontListData FontList { get; set; }

        /// <summary>
        /// Wraps SavedState. Going from Click to Ready raises "PrinterStatus", while Ready to Ready
        /// raises nothing. Code that writes SavedState directly skips the notification.
        /// </summary>
        public UserSavedState PrinterStatus
        {
            get
            {
                return this.SavedState;
            }
            set
            {
                if (this.SavedState != value)
                {
                    this.SavedState = value;
                    this.OnPropertyChanged("PrinterStatus");
                }
            }
        }

        private bool _isPrinterSelected;

        public bool IsPrinterSelected
        {
            get { return _isPrinterSelected; }
            set
            {
                // The equality check keeps bound listeners from being notified when the same value
                // is set again.
                if (_isPrinterSelected != value)
                {
                    _isPrinterSelected = value;
                    this.OnPropertyChanged("IsPrinterSelected");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null invocation.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        

        /// <summary>
        /// No values are given, so members number from 0 in declared order. Reordering them changes
        /// every value after the move.
        /// </summary>
        public enum PDLType
        {
            PDL_PS,// PDL Post
            PDL_PCL,//PCL
            PDL_XL,//PCLXL
            PDL_XPS,// XPS
            PDL_ANY,// ANY PDL
        }
        /// <summary>
        /// Each value is set explicitly, so it stays fixed even if the members are reordered.
        /// </summary>
        public enum StorageType
        {
            OTHER = 0x00, // Other Memory
            RAM = 0x01, // Random Access Memory
            HDD = 0x02, // Fixed disc drive
            ROM = 0x03, // Read Only Memory
            FLASH = 0x04, // Flash memory
            VIRTUAL = 0x05, //Virtual
            UNKNOWN = 0x07, // unknown
        };

        /// <summary>
        /// Implicit numbering gives Saved=0, Ready=1 and Click=2, so any stored number depends on
        /// this order.
        /// </summary>
        public enum UserSavedState
        {
            Saved,
            Ready,
            Click
        }
    }
}
