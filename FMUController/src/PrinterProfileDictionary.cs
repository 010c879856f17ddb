/*
 * Reads the printer profile table once, in the constructor, into a dictionary keyed by the first
 * column, and answers lookups through GetData. A missing file is logged and leaves the dictionary
 * empty, so every lookup then returns null.
 */
using FMUDataModel;
using System;
using System.Collections.Generic;
using System.IO;

namespace FMUController
{
    /// <summary>
    /// Per-model settings of a supported printer, found by its sysObjectID.
    /// </summary>
    public class PrinterProfileData
    {
        public string ModelNameFromProfile { get; set; }
        public int FontNameIndex { get; set; }
        public int PCLList { get; set; }
        public int PCLFontID { get; set; }
        public int Port9100 { get; set; }
        public string Mimic { get; set; }
        public int PCLMacro { get; set; }
        public int PCLFormat16 { get; set; }
        public int SupportFlashIfNoHDD { get; set; }
        public int DC200Series { get; set; }
    }

    /// <summary>
    /// The profiles in PrinterProfiles.csv beside the assemblies: a header line, then one row per
    /// sysObjectID with the PrinterProfileData columns in order.
    /// </summary>
    public class PrinterProfileDictionary : Dictionary<string, PrinterProfileData>, IPrinterProfileInfo
    {
        private const string PROFILE_FILE = "PrinterProfiles.csv";

        public PrinterProfileDictionary()
        {
            // The file is looked up beside the running assemblies, not in the working directory.
            string strPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PROFILE_FILE);
            if (!File.Exists(strPath))
            {
                Logger.Log("Printer profiles not found: " + strPath, Logger.Severity.Error);
                return;
            }
            string[] lines = File.ReadAllLines(strPath);
            // Starting at 1 skips the header line.
            for (int i = 1; i < lines.Length; i++)
            {
                // This is a plain comma split, so a field that holds a comma shifts every later
                // column.
                string[] f = lines[i].Split(',');
                // Short rows are skipped without a log entry, and columns past the eleventh are
                // ignored.
                if (f.Length < 11)
                {
                    continue;
                }
                // A repeated key overwrites the earlier row. int.Parse throws on a non-numeric
                // field, and that exception ends the constructor.
                this[f[0].Trim()] = new PrinterProfileData
                {
                    ModelNameFromProfile = f[1].Trim(),
                    FontNameIndex = int.Parse(f[2]),
                    PCLList = int.Parse(f[3]),
                    PCLFontID = int.Parse(f[4]),
                    Port9100 = int.Parse(f[5]),
                    Mimic = f[6].Trim(),
                    PCLMacro = int.Parse(f[7]),
                    PCLFormat16 = int.Parse(f[8]),
                    SupportFlashIfNoHDD = int.Parse(f[9]),
                    DC200Series = int.Parse(f[10])
                };
            }
        }

        /// <summary>
        /// The profile of that sysObjectID, or null.
        /// </summary>
        public PrinterProfileData GetData(string sysObjId)
        {
            PrinterProfileData data;
            // The null check comes first because TryGetValue throws on a null key.
            return (sysObjId != null && TryGetValue(sysObjId, out data)) ? data : null;
        }
    }
}
