/*
 * Describes one font on a printer or in a file, and raises PropertyChanged when the persistence
 * state, target PDL or edit flag changes through the wrapper properties. Each wrapper stores into
 * a plain property that can also be set without a notice. The whole class is marked serializable.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;

namespace FMUDataModel
{
    [Serializable]
    public class FontData : INotifyPropertyChanged
    {
        /// <summary>
        /// RAM 1, HDD 2 and FLASH 4 equal the STORAGE_ codes that SNMPFontUtil.FillFontList
        /// assigns. In that method, code 3 means fixed RAM.
        /// </summary>
        public enum SupportedStorageType
        {
            OTHER = 0,
            RAM = 1,
            HDD = 2,
            ROM = 3,
            FLASH = 4,
            VIRTUAL = 5,
            UNKNOWN = 7
        }
        /// <summary>
        /// PCL 3, PS 6, PCLMacro 103 and PSForm 106 equal the FontType sums that FillFontList
        /// produces, 0 or 100 plus 3 or 6. Unknown_PDL -2 equals its unset sentinel.
        /// </summary>
        public enum SupportedPDLType
        {
            Unknown_PDL = -2,
            PCL = 3,
            PS = 6,
            PCLMacro = 103,
            PSForm = 106,
            TTF = 107,
            PSANDPCL = 108,
            EXP = 109,
            EMPTY = 110,
        }
        public enum SupportedPDLSubType
        {
            Unknown_PDL = -2,
            PS_Type1 = 1,
            PS_Type3 = 3,
            PCL_Macro = 4,
            PS_UnSupported = 5,
            PCL_Bitmap = 6,
            PCL_Format10 = 10,
            PCL_TrueType = 15,
            PCL_Format20 = 20,
            PS_Type42 = 42,
            PCL_UnSupported = 43,
            TrueTypeFont = 44,
            PRN_File = 45,
            EXP_File = 46,
            EXP_PS_File = 47,
            EXP_PCL_File = 48
        }
        /// <summary>
        /// INRAM 3, Downloaded 4 and Permanent 5 equal the persistence codes that FillFontList
        /// reads, and Unknown -2 equals its unset sentinel.
        /// </summary>
        public enum SupportedPersistenceType
        {
            Unknown = -2,
            ReadyToSend = 1,
            MarkedToRemove = 2,
            INRAM = 3,
            Downloaded = 4,
            Permanent = 5
        }

        /// <summary>
        /// Values combine, so PS | PCL is 3.
        /// </summary>
        [Flags]
        public enum eTTFSupportedConversion
        {
            /// <summary>
            /// None is zero, so a value with neither flag set reads as None.
            /// </summary>
            None = 0,
            PS = 1,
            PCL = 2,
        }

        /// <summary>
        /// Backing field that holds the name without its extension after a set.
        /// </summary>
        string _font_name = "";
        public string FontName
        {
            // The getter reads as empty text, never null.
            get { return _font_name ?? ""; }
            set
            {
                _font_name = value;
                FontFileName = _font_name;
                // FontFileName keeps the full value; only FontName loses the extension. A null
                // value throws at EndsWith.
                if (_font_name.EndsWith(".ttf") || _font_name.EndsWith(".ps") ||
                    _font_name.EndsWith(".pcl") || _font_name.EndsWith(".pcl6"))
                {
                    // Only these four lowercase extensions are removed: "Arial.ttf" becomes
                    // "Arial", "a.b.pcl6" becomes "a.b", and "Arial.TTF" stays as it is.
                    _font_name = _font_name.Substring(0, _font_name.LastIndexOf('.'));
                }
            }
        }
        public string FontFileName { get; set; }

        public string PSFontName { get; set; }
        public string CopyRight { get; set; }
        /// <summary>
        /// This is a field rather than a property, so it raises no change notice.
        /// </summary>
        public eTTFSupportedConversion TTFSupportedConversion;

        public int FontID { get; set; }
        public int Index { get; set; }

        /// <summary>
        /// Setting this directly raises no change notice; FontPersistenceType does, and only when
        /// the value differs.
        /// </summary>
        public SupportedPersistenceType PersistenceType { get; set; }
        public SupportedPersistenceType FontPersistenceType
        {
            get { return PersistenceType; }
            set
            {
                if (PersistenceType != value)
                {
                    PersistenceType = value;
                    OnPropertyChanged("FontPersistenceType");
                }
            }
        }
        public SupportedStorageType StorageType { get; set; }
        public SupportedPDLType PDLType { get; set; }
        public SupportedPDLSubType PDLSubType { get; set; }

        /// <summary>
        /// Setting this directly raises no change notice; TargetPDLType does, and only when the
        /// value differs.
        /// </summary>
        public SupportedPDLType ConvertingPDLType { get; set; }
        public SupportedPDLType TargetPDLType
        {
            get { return ConvertingPDLType; }
            set
            {
                if (ConvertingPDLType != value)
                {
                    ConvertingPDLType = value;
                    OnPropertyChanged("TargetPDLType");
                }
            }
        }

        public string FontFilePath { get; set; }
        /// <summary>
        /// Editing starts enabled.
        /// </summary>
        bool EditFontBtn { get; set; } = true;
        /// <summary>
        /// The notice is raised under the name EditFont only when the value actually changes.
        /// </summary>
        public bool EditFont
        {
            get { return EditFontBtn; }
            set
            {
                if (EditFontBtn != value)
                {
                    EditFontBtn = value;
                    OnPropertyChanged("EditFont");
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The local copy keeps a handler removed after the null check from being called as
            // null.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                // The sender is this font, and the argument carries the public property name.
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
