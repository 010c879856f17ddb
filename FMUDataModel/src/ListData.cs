/*
 * Serializable list types that carry fonts, printers and font files. They add lookup of a printer
 * by its IP address and replacement of that printer's font list.
 */
using System;
using System.Collections.Generic;

namespace FMUDataModel
{
    [Serializable]
    public class FontListData : List<FontData>
    {
        public bool IsFontsLoaded { get; set; }

        public int FontsCount
        {
            // Returns the same value as Count, exposed as a named property.
            get { return this.Count; }
        }
    }

    [Serializable]
    public class PrinterListData : List<PrinterData>
    {
        /// <summary>
        /// The printer with that IP address, or null.
        /// </summary>
        public PrinterData GetPrinterData(string ipAddress)
        {
            // The comparison is exact and case-sensitive, and with duplicate addresses the first
            // match is returned.
            return this.Find(p => p.IPAddress == ipAddress);
        }

        public void UpdateFontListInPrinterData(string ipAddress, FontListData fontList)
        {
            PrinterData printer = GetPrinterData(ipAddress);
            // An unknown address is ignored without any error.
            if (printer != null)
            {
                // Stores the given list object itself, so later changes to that list show in the
                // printer.
                printer.FontList = fontList;
            }
        }
    }

    [Serializable]
    public class FontFilesList : List<FontFilesData>
    {
    }

    [Serializable]
    public class FontFilesData
    {
        public enum eFileType
        {
            DIRECTORY,
            FILE
        }

        public string FileFullPath { get; set; }
        public string FileName { get; set; }
        public eFileType Type { get; set; }
        public FontData.SupportedPDLType FontType { get; set; }
        public bool IsPCLSupported { get; set; }
        public bool IsPSSupported { get; set; }
        public FontData.eTTFSupportedConversion TTFSupportedConversion { get; set; }
        public bool IsExist { get; set; }
    }
}
