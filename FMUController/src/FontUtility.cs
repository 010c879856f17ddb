/*
 * Finds, prepares and downloads fonts, PCL macros, overlays and print-job files for printers, and
 * keeps a per-address cache of the fonts each printer reports. ReadPrinterFonts serves that cache
 * or fills it through ReadPrinterFonts_Internal over SNMP or a socket, and GetFontNames compares a
 * folder's files against the list using GetFontType and a trial CheckForFontFileValid.
 * SendFontToPrinter and CheckForFontFileValid both classify a file and call PrepareForDownloading,
 * which converts it where needed and has SendPSFontsToFILE or SendPCLFontsToFILE wrap it in
 * PostScript or PJL/PCL commands in a temp or export file; only SendFontToPrinter then sends the
 * result by port 9100, LPR or the spooler. The destination field carries the chosen storage target
 * from SendFontToPrinter through PrepareForDownloading into the writers, so these calls depend on
 * running in that order on one instance.
 */
namespace FMUController
{
    using FMUDataModel;
    using FMUSnmpUtil;
    using FMUSockComm;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    public class FontUtility : IDisposable
    {
        /// <summary>
        /// Converter used for type detection and conversion; the constructor creates it and
        /// GetFontType recreates it if it is null.
        /// </summary>
        private ConverterUtil _converterUtil = null;
        /// <summary>
        /// Storage target read by both writers and passed to LPRPrint: 0 selects the disk headers,
        /// 1 the cartridge/flash headers, 2 the startjob header with no PJL file command. In this
        /// class SendFontToPrinter sets it to 0 and PrepareForDownloading may set it to 1;
        /// CheckForFontFileValid does not reset it, so it keeps whatever the previous call left.
        /// </summary>
        private int destination;

        /// <summary>
        /// Return codes of PrepareForDownloading, turned into eFontErrorCode values by
        /// SendFontToPrinter and CheckForFontFileValid; 0 means prepared with no error.
        /// DIRECT_DOWNLOAD_FILE is also used as a PrintingFontType.Type value for .exp files and as
        /// the code telling callers to send the original file unchanged.
        /// </summary>
        private const int INVALID_PS_FILE = 1;
        private const int INVALID_TTF_FILE = 2;
        private const int INVALID_PCL_FILE = 3;
        private const int INVALID_MACRO_FILE = 4;
        private const int INVALID_FONT_FILE = 6;
        private const int DOWNLOAD_CANCELED = 7;
        private const int DIRECT_DOWNLOAD_FILE = 8;
        /// <summary>
        /// Extensions tested through HasExt, which ignores case: .prn files become overlays, .exp
        /// files are sent unchanged, and a .frm file that reaches the end of PrepareForDownloading
        /// is reported as an invalid PS file.
        /// </summary>
        private string EXT_FRM = ".frm";
        private string EXT_PRN = ".prn";
        private string EXT_EXP = ".exp";
        /// <summary>
        /// Type given to a .prn file the converter cannot read; PrepareForDownloading turns it into
        /// a macro of type 4.
        /// </summary>
        private const int TYPE_OVERLAY = 5;

        /// <summary>
        /// PostScript prologue for disk storage defining download_font. It tries IODevice names
        /// %disk7% down to %disk0% by writing character codes 55 to 48 at index 5, the blank in
        /// "%disk %fonts/", and keeps the first device that exists; the 13-character prefix such as
        /// "%disk7%fonts/" is followed by the font name to form the target file. Lines after the
        /// call are copied to a scratch file with a trailing carriage return (code 13) removed,
        /// until a marker line ends the copy; the scratch file then replaces any old file and
        /// findfont tests the font.
        /// </summary>
        private string strDiskDownload = "%!PS-Adobe-2.0\n" +
            "%%Title:writetodisk.ps\n" +
            "%%XRXbegin\n" +
            "%%OID_ATT_START_SHEET OID_VAL_JOB_SHEET_NONE\n" +
            "%%OID_ATT_ACCOUNTING_INFORMATION \"FMUUSER|042FMUACCOUNT\"\n" +
            "%%XRXend\n" +
            "/download_font\n" +
            "{\n" +
            "/scratch_file (tmp_font_file) def\n" +
            "/fontName exch def\n" +
            "/buff 6000 string def\n" +
            "/fileName 128 string def\n" +
            "/ERROR_ACTION {} bind def\n" +
            "/DISK (%disk %fonts/) def\n" +
            "55 -1 48 {\n" +
            "DISK exch 5 exch put\n" +
            "DISK /IODevice resourcestatus {pop pop exit} if\n" +
            "} for\n" +
            "fileName 0 DISK putinterval\n" +
            "fileName 13 fontName putinterval %final name\n" +
            "scratch_file (w) file /working_pointer exch def %define temp file\n" +
            "{\n" +
            "working_pointer currentfile buff readline %read current file\n" +
            "{\n" +
            "dup dup length dup 0 ne\n" +
            "{\n" +
            "1 sub exch 1 index get 13 eq { 0 exch getinterval }\n" +
            "{ pop } ifelse\n" +
            "}\n" +
            "{ pop pop } ifelse\n" +
            "(_FontDownload_) anchorsearch\n" +
            "{\n" +
            "pop %pop the string FontDownload out\n" +
            "(EOF_) anchorsearch\n" +
            "{\n" +
            "pop pop closefile %pop 2 string out and close the file\n" +
            "{fileName deletefile} stopped pop\n" +
            "scratch_file fileName renamefile %rename scratchfile to real file\n" +
            "fontName {findfont pop} stopped {ERROR_ACTION} if  % test the font file\n" +
            "exit\n" +
            "}\n" +
            "{\n" +
            "pop pop} ifelse\n" +
            "}\n" +
            "{\n" +
            "writestring % write the string\n" +
            "working_pointer 10 write % return\n" +
            "}\n" +
            "ifelse\n" +
            "}\n" +
            "{ ERROR_ACTION }ifelse\n" +
            "}bind loop\n" +
        "}bind def\n";

        /// <summary>
        /// Same procedure for cartridge storage: devices %cartridge7% down to %cartridge0%, the
        /// digit at index 10, the font name at index 18 (the length of "%cartridge7%fonts/"), and
        /// the scratch file on %cartridge0%.
        /// </summary>
        private string strFlashDownload = "%!PS-Adobe-2.0\n" +
            "%%Title:writetodisk.ps\n" +
            "%%XRXbegin\n" +
            "%%OID_ATT_START_SHEET OID_VAL_JOB_SHEET_NONE\n" +
            "%%OID_ATT_ACCOUNTING_INFORMATION \"FMUUSER|042FMUACCOUNT\"\n" +
            "%%XRXend\n" +
            "/download_font\n" +
            "{\n" +
            "/scratch_file(%cartridge0%tmp_font_file) def\n" +
            "/fontName exch def\n" +
            "/buff 6000 string def\n" +
            "/fileName 128 string def\n" +
            "/ERROR_ACTION {} bind def\n" +
            "/DISK(%cartridge %fonts/) def\n" +
            "55 -1 48 {\n" +
            "DISK exch 10 exch put\n" +
            "DISK /IODevice resourcestatus { pop pop exit } if\n" +
            "} for\n" +
            "fileName 0 DISK putinterval\n" +
            "fileName 18 fontName putinterval %final name\n" +
            "scratch_file(w) file /working_pointer exch def %define temp file\n" +
            "{\n" +
            "working_pointer currentfile buff readline %read current file\n" +
            "{\n" +
            "dup dup length dup 0 ne\n" +
            "{\n" +
            "1 sub exch 1 index get 18 eq { 0 exch getinterval }\n" +
            "{ pop } ifelse\n" +
            "}\n" +
            "{ pop pop } ifelse\n" +
            "(_FontDownload_) anchorsearch\n" +
            "{\n" +
            "pop %pop the string FontDownload out\n" +
            "(EOF_) anchorsearch\n" +
            "{\n" +
            "pop pop closefile %pop 2 string out and close the file\n" +
            "{ fileName deletefile } stopped pop\n" +
            "scratch_file fileName renamefile %rename scratchfile to real file\n" +
            "fontName { findfont pop } stopped {ERROR_ACTION} if  % test the font file\n" +
            "exit\n" +
            "}\n" +
            "{\n" +
            "pop pop} ifelse\n" +
            "}\n" +
            "{\n" +
            "writestring % write the string\n" +
            "working_pointer 10 write % return\n" +
            "}\n" +
            "ifelse\n" +
            "}\n" +
            "{ ERROR_ACTION }ifelse\n" +
            "}bind loop\n" +
        "}bind def\n";

        //Add :/disk0 for NPx, :/0:/ for low end device
        private string strFlashDownload4NP1 = "%!PS-Adobe-2.0\n" +
            "%% Title:writetodisk.ps\n" +
            "%%EndComments\n" +
            "/buff 6000 string def\n";
        /// <summary>
        /// Marker lines for download_font: a line beginning with _FontDownload_ is never written to
        /// the scratch file, and one continuing with EOF_ closes the scratch file and installs the
        /// font, so the font text itself must not contain a line starting that way.
        /// </summary>
        private string strStartString = "_FontDownload_\n";
        private string strEndString = "_FontDownload_EOF_\n";
        /// <summary>
        /// Header for destination 2: in PostScript, "true &lt;password&gt; startjob" starts an
        /// unencapsulated job so the definitions that follow outlive the job's usual save/restore;
        /// pop drops the boolean it returns.
        /// </summary>
        private string strRAMDownload = "true 0 startjob pop\n";

        /// <summary>
        /// Second half of the N-series cartridge header; SendPSFontsToFILE puts a line opening file
        /// fd between it and strFlashDownload4NP1. The loop copies everything after the loop token
        /// from currentfile into fd in blocks of buff (6000 bytes), writes a non-empty short last
        /// block, then closes fd, so the font bytes must follow directly and end the job.
        /// </summary>
        private string strFlashDownload4NP2 = "{ %loop" + "\n" +
          "currentfile buff readstring { %ifelse" + "\n" +
            "fd exch writestring" + "\n" +
          "}{ %else" + "\n" +
            "dup length 0 gt { %ifelse" + "\n" +
              "fd exch writestring" + "\n" +
            "}{ %else" + "\n" +
              "pop" + "\n" +
            "} ifelse" + "\n" +
            "fd closefile" + "\n" +
            "exit" + "\n" +
          "} ifelse" + "\n" +
        "} bind" + "\n" +
        "% file should follow this loop token ...." + "\n" +
        "loop" + "\n";

        /// <summary>
        /// SNMPv3 settings handed to each SNMPFontUtil this class creates; null until
        /// SetSNMPv3Credentials is called.
        /// </summary>
        private FMUSnmpUtil.SNMPV3Info _snmpV3Info;
        public void SetSNMPv3Credentials(FMUSnmpUtil.SNMPV3Info snmpV3Info)
        {
            _snmpV3Info = snmpV3Info;
        }

        /// <summary>
        /// Creates the converter shared by GetFontType, SendFontToPrinter, PrepareForDownloading
        /// and CheckForFontFileValid.
        /// </summary>
        public FontUtility()
        {
            if (this._converterUtil == null)
            {
                this._converterUtil = new ConverterUtil();
            }
        }

        /// <summary>
        /// Font lists keyed by the IP address string; static, so all FontUtility instances share
        /// one cache, and ConcurrentDictionary lets several threads use it at once.
        /// </summary>
        public static class Cache
        {
            private static ConcurrentDictionary<string, FontListData> mObjFontListDictionary = new ConcurrentDictionary<string, FontListData>();

            /// <summary>
            /// A list holding any font whose trimmed name is empty counts as stale: the entry
            /// stored for ipAddr is dropped and true returned. An empty list returns false. Only
            /// the address picks the entry removed, not the list passed in.
            /// </summary>
            public static bool IsDirty(FontListData fontList, string ipAddr)
            {
                foreach (FontData font in fontList)
                {
                    if (font.FontName.Trim().Length == 0)
                    {
                        RemoveFontList(ipAddr);
                        return true;
                    }
                }
                return false;
            }
            /// <summary>
            /// Returns the cached list, or null when the address has no entry or the lookup throws,
            /// in which case the exception is logged.
            /// </summary>
            public static FontListData GetFontList(string pIPAddress)
            {
                try
                {
                    FontListData fontListData;

                    if (mObjFontListDictionary.TryGetValue(pIPAddress, out fontListData))
                    {
                        return fontListData;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                    return null;
                }

                return null;
            }

            /// <summary>
            /// GetOrAdd stores the list only when the address has no entry; an existing entry, even
            /// an empty list, stays and true is still returned. On an exception the address's entry
            /// is removed and false returned.
            /// </summary>
            public static bool AddFontList(string pIPAddress, FontListData pFontListData)
            {
                bool status = true;
                try
                {
                    mObjFontListDictionary.GetOrAdd(pIPAddress, pFontListData);
                }
                catch (Exception ex)
                {
                    mObjFontListDictionary.TryRemove(pIPAddress, out pFontListData);
                    status = false;
                    Logger.Log(ex);
                }

                return status;
            }

            /// <summary>
            /// A missing entry still gives true; only an exception gives false.
            /// </summary>
            public static bool RemoveFontList(string pIPAddress)
            {
                bool status = true;
                try
                {
                    FontListData fontListData;
                    mObjFontListDictionary.TryRemove(pIPAddress, out fontListData);
                }
                catch (Exception ex)
                {
                    Logger.Log(ex);
                    status = false;
                }

                return status;
            }
        }

        /// <summary>
        /// Gets the Printer fonts based on font index.
        /// Note: Reading of printer fonts each time from SNMP is expensive operation,
        /// hence we are caching it.
        /// </summary>
        /// <param name="pIPAddress">IP Address of the printer</param>
        /// <param name="pStartingIndex">
        /// Index of the PJL downloadable fonts residing in (SNMP walk OID) 1.3.6.1.4.1.253.8.88.1.1.2.1 
        /// </param>
        /// <param name="pFlashIndex">
        /// Index of the PJL flash fonts residing in (SNMP walk OID) 1.3.6.1.4.1.253.8.88.1.1.3.1.
        /// </param>
        /// <param name="pNameIndex">
        /// Index of the PJL font names residing in (SNMP walk OID) 1.3.6.1.4.1.253.8.88.2.1.2.1.
        /// </param>
        /// <param name="clearcacheflag">flag to clear the cache</param>
        /// <returns></returns>
        public FontListData ReadPrinterFonts(string pIPAddress, int pStartingIndex,
            int pFlashIndex, int pNameIndex, bool clearcacheflag = false, bool isReadFromSocket = false)
        {
             // Clearing first makes the lookup below miss, so the printer is read again.
             if (clearcacheflag)
            {
                FontUtility.Cache.RemoveFontList(pIPAddress);
            }

            // Load cached font list
            FontListData fontList = FontUtility.Cache.GetFontList(pIPAddress);
            // The cached list is reused only when it has at least one font and no blank name;
            // IsDirty also evicts a list with a blank name so the read below can store its
            // replacement.
            if ((fontList != null) &&
                (fontList.Count() > 0) &&
                !FontUtility.Cache.IsDirty(fontList, pIPAddress))
            {
                return fontList;
            }

            // If we come here, we shall load printer fonts form printer and cache the font list.
            fontList = ReadPrinterFonts_Internal(pIPAddress, pStartingIndex,
                pFlashIndex, pNameIndex, isReadFromSocket);
            // If an empty list is already cached, GetOrAdd keeps it: the fresh list is returned
            // but not stored, and the next call reads the printer again.
            FontUtility.Cache.AddFontList(pIPAddress, fontList);
            return fontList;
        }

        
        /// <summary>
        /// Lists the subfolders of strFolderPath, then every file GetFontType accepts; rejected
        /// files are left out. For each font file it sets IsExist when the printer already holds a
        /// matching font or cannot take the file, and narrows TTFSupportedConversion to the targets
        /// still open. oPrinterData.FontList is expected to be loaded, and its entries are changed
        /// in place.
        /// </summary>
        public FontFilesList GetFontNames(string strFolderPath, ref PrinterData oPrinterData)
        {
            FontFilesList fontFiles = new FontFilesList();

            //05/14/2020 - Added feature to support access font & folder from sub directory
            foreach (var directory in Directory.GetDirectories(strFolderPath))
            {
                FontFilesData fntFilesData = new FontFilesData();
                fntFilesData.FileFullPath = directory;
                // Removing the folder path keeps the leading separator: folder "C:\Fonts" and
                // subfolder "C:\Fonts\Sub" give "\Sub".
                fntFilesData.FileName = directory.Replace(strFolderPath, "");
                fntFilesData.Type = FontFilesData.eFileType.DIRECTORY;

                fontFiles.Add(fntFilesData);
            }


            foreach (string file in Directory.GetFiles(strFolderPath))
            {
                FontFilesData fntFilesData = new FontFilesData();
                fntFilesData.FileFullPath = file;
                fntFilesData.Type = FontFilesData.eFileType.FILE;

                FontData fontData = new FontData();
                // Fills fontData with display name, PS name, PDL type and subtype; when it returns
                // false the file is not added at all.
                bool result = GetFontType(file, ref fontData);

                // Get supported pdl types.
                if (result)
                {
                    fntFilesData.FileName = fontData.FontName;
                    fntFilesData.FontType = fontData.PDLType;
                    fntFilesData.IsPCLSupported = oPrinterData.PCLSupport;
                    fntFilesData.IsPSSupported = oPrinterData.PSSupport;

                    //Flag value for checking/compairing with all fonts SupportedConversion
                    bool IsTTFCheck1 = false;
                    bool IsTTFCheck2 = false;


                    // Starts from every target the file could be converted to: PS and PCL for a
                    // TrueType file unless GetFontType removed PS.
                    fntFilesData.TTFSupportedConversion = fontData.TTFSupportedConversion;


                    //PCL Path && PS Path, different filename
                    string fontFilename = Path.GetFileName(fntFilesData.FileFullPath);
                    /*
                    Currently PCL is not supported in SC and hence printer is unable to load fonts from the local system
                    As a results, we don't check FontFilePath against Font collection.
                    (only format and ID to determine if the given font file is already loaded into the printer.)

                    Might needed for future with target printer works correctly and .prn displays the proper path.

                    */
                    fontData.FontFilePath = fntFilesData.FileFullPath;

                    // A printer font matches by display name, by the PS-style name from
                    // TrimPsFontName, by file name ignoring case, or, for PS and PSForm entries,
                    // by the file's PS font name. A matching non-TrueType file is marked existing
                    // and the scan stops; a TrueType file can match a PCL entry and a PS entry
                    // separately, each ruling out that target, and the scan goes on while the
                    // other target is still possible.
                    foreach (FontData fnt in oPrinterData.FontList)
                    {
                        // Every printer font gets this file's path, matching or not, because
                        // CheckForFontFileValid below takes the file path from the FontData it
                        // receives.
                        fnt.FontFilePath = fntFilesData.FileFullPath;
                        if (fnt.FontName.Equals(fntFilesData.FileName) ||
                            fnt.FontName.Equals(TrimPsFontName(fntFilesData.FileName)) ||
                            fnt.FontFileName.Equals(fontFilename, StringComparison.OrdinalIgnoreCase) ||
                            ((fnt.PDLType == FontData.SupportedPDLType.PSForm ||
                            fnt.PDLType == FontData.SupportedPDLType.PS) && fnt.FontName.Equals(fontData.PSFontName)))
                        {
                            // Example: a TrueType file allowing PS and PCL, printer supporting
                            // both, name matching a PCL entry; IsTTFCheck1 is set and PCL cleared,
                            // PS remains, so the scan continues. If a PS entry matches later, both
                            // checks are set and the file is marked existing.
                            if (fntFilesData.FontType == FontData.SupportedPDLType.TTF)
                            {
                                if (fnt.PDLType == FontData.SupportedPDLType.PCL
                                    || fnt.PDLType == FontData.SupportedPDLType.PCLMacro)
                                {
                                    IsTTFCheck1 = true;
                                    // Trial conversion to PS because a PCL copy is already on the
                                    // printer; any error code marks the file existing. It writes
                                    // the same temp files a real download would but sends nothing.
                                    FontUtility.eFontErrorCode ret = CheckForFontFileValid(oPrinterData, fnt, false, "", FontData.SupportedPDLType.PS);
                                    fntFilesData.TTFSupportedConversion &= ~FontData.eTTFSupportedConversion.PCL;
                                    if (ret != 0)
                                    {
                                        fntFilesData.IsExist = true;
                                    }
                                }

                                if (fnt.PDLType == FontData.SupportedPDLType.PSForm
                                    || fnt.PDLType == FontData.SupportedPDLType.PS)
                                {
                                    IsTTFCheck2 = true;
                                    // Mirror of the check above: a PS copy exists, so PCL
                                    // conversion is tried and the PS target removed.
                                    FontUtility.eFontErrorCode ret = CheckForFontFileValid(oPrinterData, fnt, false, "", FontData.SupportedPDLType.PCL);
                                    fntFilesData.TTFSupportedConversion &= ~FontData.eTTFSupportedConversion.PS;
                                    if (ret != 0)
                                    {
                                        fntFilesData.IsExist = true;
                                    }
                                }

                                // Scanning continues only while the printer supports both PS and
                                // PCL, the target not yet matched is still allowed, not both
                                // targets have matched, and this printer entry is not itself
                                // TrueType; otherwise the file counts as present.
                                if ((!IsTTFCheck1 || ((fntFilesData.TTFSupportedConversion & FontData.eTTFSupportedConversion.PS) == FontData.eTTFSupportedConversion.PS))
                                    && oPrinterData.PSSupport
                                    && (!IsTTFCheck2 || ((fntFilesData.TTFSupportedConversion & FontData.eTTFSupportedConversion.PCL) == FontData.eTTFSupportedConversion.PCL))
                                    && oPrinterData.PCLSupport
                                    && !(IsTTFCheck1 && IsTTFCheck2)
                                    && fnt.PDLType != FontData.SupportedPDLType.TTF)
                                {
                                    continue;
                                }
                                else
                                {
                                    fntFilesData.IsExist = true;
                                    break;
                                }
                            }
                            else
                            {
                                fntFilesData.IsExist = true;
                                break;
                            }
                        }
                    }

                    // Without PS support the PS target is removed and a Type 1 PS file cannot be
                    // sent, so it is marked existing; the PCL block below does the same for PCL
                    // TrueType files.
                    if (oPrinterData.PSSupport == false)
                    {
                        fntFilesData.TTFSupportedConversion &= ~FontData.eTTFSupportedConversion.PS;
                        if (fontData.PDLSubType == FontData.SupportedPDLSubType.PS_Type1)
                        {
                            fntFilesData.IsExist = true;
                        }
                    }

                    if (oPrinterData.PCLSupport == false)
                    {
                        fntFilesData.TTFSupportedConversion &= ~FontData.eTTFSupportedConversion.PCL;
                        if (fontData.PDLSubType == FontData.SupportedPDLSubType.PCL_TrueType)
                        {
                            fntFilesData.IsExist = true;
                        }
                    }

                    fontFiles.Add(fntFilesData);
                }
            }

            return fontFiles;
        }

        /// <summary>
        /// Devices that are not low-end are always reported as supported; a low-end device is
        /// supported only while its PJL file access control is not enabled.
        /// </summary>
        public bool IsAddDeleteFontSupported(PrinterData printerData)
        {
            bool bSupported = true;
            if (printerData.isLowEndDevice())
            {
                PJLFileAccessControl accessControl = new PJLFileAccessControl(printerData.IPAddress);
                bSupported = !accessControl.IsEnabled();
            }

            return bSupported;
        }

        /// <summary>
        /// Only low-end devices are handled, by file path through Lowend_FontUtil; for other
        /// printers it returns 0 and sends nothing.
        /// </summary>
        public int AddFont(PrinterData printerData, FontData fontData)
        {
            if (printerData.isLowEndDevice())
            {
                IFontUtil fontUtil = new Lowend_FontUtil();
                return (fontUtil.AddFont(printerData.IPAddress, fontData.FontFilePath));
            }

            return 0;
        }

        public int DeleteFont(string pIPAddress, FontData fntData, PrinterData pPrinterData)
        {
            // The cache entry is dropped before deleting, so the next ReadPrinterFonts reads the
            // printer's current list.
            FontUtility.Cache.RemoveFontList(pIPAddress);

            if (pPrinterData != null && pPrinterData.isLowEndDevice())
            {
                IFontUtil fontUtil = new Lowend_FontUtil();
                return (fontUtil.DeleteFont(pPrinterData.IPAddress, fntData.FontFileName));
            }

            // Other printers delete by the font's Index over SNMP with community "private" and a
            // timeout of 30000, where ReadPrinterFonts_Internal reads with "public".
            SNMPFontUtil snmpFontUtil = new SNMPFontUtil(pIPAddress, _snmpV3Info, 30000, "private");
            return snmpFontUtil.DeleteFont(pIPAddress, fntData.Index);
        }

        //returns TRUE if the given file is valid
        public bool GetFontType(string strFilePath, ref FontData fontData)
        {
            if(this._converterUtil == null)
            {
                this._converterUtil = new ConverterUtil();
            }

            bool bRet = false;

            ConverterUtil.PrintingFontType PrintingFontType = new ConverterUtil.PrintingFontType();
            StringBuilder sFontName = new StringBuilder(256);
            StringBuilder sPSFontName = new StringBuilder(256);

            // Both types start as Unknown_PDL so a rejected file carries no type from an earlier
            // use of fontData. The method returns true for a print-job file, or for a recognised
            // font with a non-empty name whose subtype, where checked, is supported.
            fontData.PDLType = FontData.SupportedPDLType.Unknown_PDL;
            fontData.PDLSubType = FontData.SupportedPDLSubType.Unknown_PDL;

            // A nonzero result means the converter does not recognise the file; it then counts
            // only if FontFile.IsPrintJobFile accepts it, as an EXP entry named after the last
            // part of the path split on backslashes.
            int ret = (int)_converterUtil.GetFontTypeName(strFilePath, sFontName, sPSFontName, ref PrintingFontType);
            if (ret != 0)
            {
                FontData.SupportedPDLSubType iPrintJobType = FontData.SupportedPDLSubType.Unknown_PDL;
                if (FontFile.IsPrintJobFile(strFilePath, ref iPrintJobType))
                {
                    fontData.PDLType = FontData.SupportedPDLType.EXP;
                    fontData.PDLSubType = iPrintJobType;

                    string[] arrFileName = strFilePath.Split('\\');
                    fontData.FontName = arrFileName.Last();

                    bRet = true;
                }
                else
                {
                    bRet = false;
                }
                return bRet;
            }

            fontData.FontName = sFontName.ToString();
            fontData.PSFontName = sPSFontName.ToString();

            // An empty name rejects the file even when the converter succeeded.
            if (fontData.FontName != null && fontData.FontName != "")
            {
                bRet = true;
            }
            else
            {
                return false;
            }

            // Converter type codes: 4 PCL macro, 3 PostScript, 2 PCL, 1 TrueType; any other value
            // leaves PDLType at Unknown_PDL and the method still returns true.
            if (PrintingFontType.Type == 4)
            {
                fontData.PDLType = FontData.SupportedPDLType.PCLMacro;
                fontData.TTFSupportedConversion = FontData.eTTFSupportedConversion.PCL;
            }

            if (PrintingFontType.Type == 3)
            {
                fontData.PDLType = FontData.SupportedPDLType.PS;
                fontData.TTFSupportedConversion = FontData.eTTFSupportedConversion.PS;
                int iSubType = PrintingFontType.Subtype;
                // Subtypes at or above 32768 are reduced by 32768 before the switch, so 32769
                // becomes 1 and maps to PS_Type1; PrepareForDownloading runs PfbToPFA first for
                // the same range.
                if (iSubType >= 32768)
                {
                    iSubType -= 32768;
                }
                // An unlisted subtype gets PS_UnSupported and a false result, so GetFontNames
                // drops the file.
                switch (iSubType)
                {
                    case 0:
                    case 1:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PS_Type1;
                        break;
                    case 3:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PS_Type3;
                        break;
                    case 42:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PS_Type42;
                        break;
                    default:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PS_UnSupported;
                        bRet = false;//if font type is UNKNOWN_SUBTYPE,set this flag to false
                        break;
                }
            }

            if (PrintingFontType.Type == 2)
            {
                fontData.PDLType = FontData.SupportedPDLType.PCL;
                fontData.TTFSupportedConversion = FontData.eTTFSupportedConversion.PCL;

                // PCL subtypes 0, 10, 20 and 15 are accepted; any other marks the file unsupported
                // and returns false.
                switch (PrintingFontType.Subtype)
                {
                    case 0:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PCL_Bitmap;
                        break;
                    case 10:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PCL_Format10;
                        break;
                    case 20:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PCL_Format20;
                        break;
                    case 15:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PCL_TrueType;
                        break;
                    default:
                        fontData.PDLSubType = FontData.SupportedPDLSubType.PCL_UnSupported;
                        bRet = false;//if font type is unknown,set this flag to false
                        break;
                }
            }

            if (PrintingFontType.Type == 1)
            {
                fontData.PDLType = FontData.SupportedPDLType.TTF;
                fontData.TTFSupportedConversion = FontData.eTTFSupportedConversion.PS | FontData.eTTFSupportedConversion.PCL;
                // Vendor code 4 removes PS from the conversions a TrueType file allows, leaving
                // PCL only.
                if (PrintingFontType.VendorCode == 4)
                {
                    fontData.TTFSupportedConversion &= ~(FontData.eTTFSupportedConversion.PS);
                }
            }

            return bRet;
        }

            /// <summary>
            /// Prepares one file and, unless bExportToFile is set, sends the result. With export,
            /// the prepared data goes to strExportFilePath and nothing is sent. FontTypeFlag picks
            /// PS or PCL for a TrueType file. Returns the first preparation error, eSendFailed when
            /// a network send returns 0, or eSuccess.
            /// </summary>
            public FontUtility.eFontErrorCode SendFontToPrinter(PrinterData pPrinterData, FontData pFontData,
                bool bExportToFile = false, string strExportFilePath = "",
                FontData.SupportedPDLType FontTypeFlag = FontData.SupportedPDLType.Unknown_PDL)
            {
                bool bPCLFontID;
                bool bDiscPCLMacro;
                bool bIsNSeries;
                // Each send starts from disk; PrepareForDownloading picks flash where it applies.
                destination = 0;
                // Each of the three printer settings counts as on only when it equals 1.
                if (pPrinterData.PCLFontID == 1)
                {
                    bPCLFontID = true;
                }
                else
                {
                    bPCLFontID = false;
                }

                if (pPrinterData.PCLMacro == 1)
                {
                    bDiscPCLMacro = true;
                }
                else
                {
                    bDiscPCLMacro = false;
                }

                if (pPrinterData.nPCLList == 1)
                {
                    bIsNSeries = true;
                }
                else
                {
                    bIsNSeries = false;
                }

                ConverterUtil.PrintingFontType PrintingFontType = new ConverterUtil.PrintingFontType();

                StringBuilder fontName = new StringBuilder(256);
                string szFilename = pFontData.FontFilePath;
                //check file type
                if (_converterUtil.GetFontTypeName(szFilename, fontName, ref PrintingFontType) != 0)
                {
                    // When the converter rejects the file, a .prn becomes an overlay and a .exp a
                    // file sent unchanged; any other extension returns eFileExtentionNotSupprted.
                    if (HasExt(szFilename, EXT_PRN) || HasExt(szFilename, EXT_EXP))
                    {
                        if (HasExt(szFilename, EXT_PRN))
                        {
                            PrintingFontType.Type = TYPE_OVERLAY;
                        }
                        else
                        {
                            PrintingFontType.Type = DIRECT_DOWNLOAD_FILE;
                        }
                    }
                    else
                    {
                        if (!HasExt(szFilename, EXT_PRN) || !HasExt(szFilename, EXT_EXP))
                        {
                            return (FontUtility.eFontErrorCode.eFileExtentionNotSupprted);
                        }
                    }
                }

                string szFontName = fontName.ToString();

                List<string> ListofFilesToDownload = new List<string>();
                int nRet;
                string strPCLTempFilePath = "";
                string strPSTempFilePath = "";

                if (bExportToFile)
                {
                    strPCLTempFilePath = strExportFilePath;
                    strPSTempFilePath = strExportFilePath;
                }

                // The PS temp path binds to PrepareForDownloading's strPCLFilePath and the PCL
                // temp path to its strPrnFilePath; here only whether each comes back non-empty
                // matters.
                nRet = PrepareForDownloading(szFilename, szFontName, PrintingFontType, bExportToFile,
                bPCLFontID, bIsNSeries, bDiscPCLMacro, pPrinterData, pFontData,
                ref strPSTempFilePath, ref strPCLTempFilePath, FontTypeFlag);
                switch (nRet)
                {
                    case INVALID_PS_FILE: return FontUtility.eFontErrorCode.eInvalidPSFile;
                    case INVALID_TTF_FILE: return FontUtility.eFontErrorCode.eInvalidTTFFile;
                    case INVALID_PCL_FILE: return FontUtility.eFontErrorCode.eInvalidPCLFile;
                    case INVALID_FONT_FILE: return FontUtility.eFontErrorCode.eInvalidFontFile;
                    case INVALID_MACRO_FILE: return FontUtility.eFontErrorCode.eInvalidMacroFile;
                    // A .exp print-job file is queued in its original form, ahead of any prepared
                    // temp file.
                    case DIRECT_DOWNLOAD_FILE: ListofFilesToDownload.Add(szFilename); break;
                    default: break;
                }

                if (!bExportToFile)
                {
                    int s = 0;

                    // An empty path means that half was not prepared; the list ends up with one or
                    // two entries, or none when nothing was prepared.
                    if (strPSTempFilePath.Length > 0)
                    {
                        ListofFilesToDownload.Add(strPSTempFilePath);
                    }

                    if (strPCLTempFilePath.Length > 0)
                    {
                        ListofFilesToDownload.Add(strPCLTempFilePath);
                    }

                    foreach (string currfile in ListofFilesToDownload)
                    {
                        // On a network connection the file goes over port 9100 when the printer
                        // reports it, else over LPR with queue name "FMU". A zero result stops the
                        // loop and later files are not sent. Any other connectivity goes to the
                        // spooler queue, and its result is not checked.
                        if (pPrinterData.nConnectivity == (int)ConnectivityType.CONNECTIVITY_NETWORK)
                        {
                        // if printer supports 9100 port we use that to download font
                        if (pPrinterData.lPort9100 == 1)
                        {
                            s = SendToPrinter.Port9100Print(pPrinterData.IPAddress, currfile);
                        }
                        else //use LPR port method to download font
                        {
                            // LPR also receives the storage destination chosen during preparation.
                            s = SendToPrinter.LPRPrint(pPrinterData.IPAddress, currfile, "FMU", destination);
                        }

                        if (s == 0)
                            return FontUtility.eFontErrorCode.eSendFailed;
                    }
                        else
                        {
                            SendToPrinter.SendBySpooler(pPrinterData.PrinterQueueName, currfile);
                        }
                    }
                }
                return FontUtility.eFontErrorCode.eSuccess;
            }

        //Expected to return magic numbers
        private int PrepareForDownloading(string szFileName, string szFontName,
            ConverterUtil.PrintingFontType FontType, bool bExportToFile, bool bPCLFontID, bool bIsNSeries, bool bDiscPCLMacro,
            PrinterData pPrinterData, FontData pFontData,
            ref string strPCLFilePath, ref string strPrnFilePath,
            FontData.SupportedPDLType FontTypeFlag = FontData.SupportedPDLType.Unknown_PDL)
        {
            // Turns the classified file into a download file according to FontType.Type and
            // returns 0 or one of the INVALID_ or DIRECT_DOWNLOAD_FILE codes. ret stays 0 until a
            // converter call sets it. Temp files have fixed names in Path.GetTempPath(), shared by
            // every call.
            bool bIsMacro;

            int ret = 0;

            // Always false here; it is passed as SendPCLFontsToFILE's bAddPCLMacroID, not as its
            // append flag, so this class never adds the bare macro-ID command.
            bool APPEND_FLAG = false;
            // A printer whose profile allows flash when it has no HDD gets the flash headers.
            if (pPrinterData.SupportFlashIfNoHDD == 1 && !pPrinterData.HDDSupport && pPrinterData.FlashSupport)
            {
                destination = 1;
            }
            // An overlay becomes a macro named after its font ID. The converter output in
            // tmpMacroFile.tmp is deleted unused. The file's bytes are then cut at its last '@',
            // removing that character and the 7 after it (or up to the end): with '@' at index
            // 100, bytes 100 to 107 are dropped. A file with no '@' is kept whole. The trimmed
            // temp file then falls into the type 4 branch.
            if (FontType.Type == TYPE_OVERLAY)
            {
                szFontName = pFontData.FontID.ToString();
                string pclToPsFilePath = Path.GetTempPath() + "tmpMacroFile.tmp";
                _converterUtil.ConvertPrnToMacro(szFileName, pclToPsFilePath, pFontData.FontID, pPrinterData.ModelName);//just to deal file
                byte[] file = File.ReadAllBytes(szFileName);

                //delete useless character @
                string tempfilePath = Path.GetTempPath() + "tmpFile.tmp";
                int index = Array.LastIndexOf(file, (byte)'@');
                if (index < 0)
                {
                    index = file.Length;
                }
                IEnumerable<byte> firstpart = file.Take(index);
                IEnumerable<byte> secondpart = file.Skip(index + 8);

                //do not write usedless
                File.WriteAllBytes(tempfilePath, firstpart.Concat(secondpart).ToArray());

                //change filePath to be displayed 
                szFileName = tempfilePath;

                File.Delete(pclToPsFilePath);//no sava the file
                FontType.Type = 4;
            }

            // Type 4 covers macro files and converted overlays. szFontName has to be the macro ID
            // in decimal, because Convert.ToInt32 below throws FormatException otherwise, or
            // OverflowException beyond the int range.
            if (FontType.Type == 4)
            {
                if (szFontName.Length <= 0)
                {
                    //No filename entered by user
                    return INVALID_MACRO_FILE;
                }

                // Without export the output goes to tmpPrintFile.tmp; with export the caller's
                // path is passed on, subject to the writer's .exp rule.
                if (!bExportToFile)
                {
                    strPCLFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
                }

                pFontData.FontID = Convert.ToInt32(szFontName);
                bIsMacro = true;

                if (ret == 0)
                {
                    // bExportToFile is passed as the writer's APPEND_FLAG: an export appends to
                    // the existing file, while a normal download overwrites the temp file.
                    SendPCLFontsToFILE(szFileName,
                    szFontName,
                    bExportToFile,
                    bIsMacro,
                    destination,
                    pFontData.FontID,
                    bPCLFontID,
                    bDiscPCLMacro,
                    APPEND_FLAG,
                    pPrinterData,
                    ref strPCLFilePath);
                }

                return ret;
            }
            else if (FontType.Type == 3) //download to PostScript
            {
                if (!bExportToFile)
                {
                    strPrnFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
                }

                // A subtype at or above 32768 means the file is first converted by PfbToPFA into
                // tmpPfa.tmp, which is deleted after writing; a failed conversion returns
                // INVALID_PS_FILE.
                if (FontType.Subtype >= 32768)
                {
                    string szPSName = Path.GetTempPath() + "tmpPfa.tmp";
                    ret = _converterUtil.PfbToPFA(szFileName, szPSName);
                    if (ret != 0)
                    {
                        File.Delete(szPSName);
                        return INVALID_PS_FILE;
                    }

                    if (ret == 0)
                    {
                        SendPSFontsToFILE(szPSName, szFontName, bExportToFile, destination, bIsNSeries, ref strPrnFilePath);
                    }
                    File.Delete(szPSName);
                    return ret;
                }

                if (ret == 0)
                {
                    SendPSFontsToFILE(szFileName, szFontName, bExportToFile, destination, bIsNSeries, ref strPrnFilePath);
                }

                return ret;
            }
            else if (FontType.Type == 2) //download PCL font
            {
                bIsMacro = false;
                if (ret == 0)
                {
                    SendPCLFontsToFILE(szFileName,
                    szFontName,
                    bExportToFile,
                    bIsMacro,
                    destination,
                    pFontData.FontID,
                    bPCLFontID,
                    bDiscPCLMacro,
                    APPEND_FLAG,
                    pPrinterData,
                    ref strPCLFilePath);
                }
                return ret;
            }
            else if (FontType.Type == 1) //download PJL Macro.
            {
                // FontTypeFlag chooses the target for a TrueType file.
                if (FontTypeFlag == FontData.SupportedPDLType.PS)
                {
                    // PS route: convert to a PFA in tmpPfa.tmp, then read the PFA's own font name,
                    // which replaces szFontName when not empty, so the file on the printer carries
                    // the PS name.
                    if (!bExportToFile)
                    {
                        strPrnFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
                    }

                    string outPFAFilePath = Path.GetTempPath() + "tmpPfa.tmp";
                    ret = (int)_converterUtil.TtfToPFA(szFileName, outPFAFilePath);

                    if (ret != 0)
                    {
                        File.Delete(outPFAFilePath);
                        return INVALID_TTF_FILE;
                    }

                    StringBuilder sFontName = new StringBuilder(256);
                    ret = (int)_converterUtil.GetFontTypeName(outPFAFilePath, sFontName, ref FontType);
                    if (ret != 0)
                    {
                        File.Delete(outPFAFilePath);
                        return INVALID_TTF_FILE;
                    }

                    if (sFontName.Length != 0)
                    {
                        szFontName = sFontName.ToString();
                    }

                    SendPSFontsToFILE(outPFAFilePath, szFontName, bExportToFile, destination, bIsNSeries, ref strPrnFilePath);

                    File.Delete(outPFAFilePath);
                    return 0;
                }
                else if (FontTypeFlag == FontData.SupportedPDLType.PCL)
                {
                    // Printers whose model name contains one of these substrings first try
                    // TtfDirectDownloadFormat; a result other than -1 means that file was written
                    // and conversion is skipped, while -1 falls through to TtfToPCL.
                    if (pPrinterData.ModelName.IndexOf("7428") > -1 ||
                        pPrinterData.ModelName.IndexOf("7425") > -1 ||
                        pPrinterData.ModelName.IndexOf("7435") > -1 ||
                        pPrinterData.ModelName.IndexOf("7120") > -1 ||
                        pPrinterData.ModelName.IndexOf("Color 560") > -1 ||
                        pPrinterData.ModelName.IndexOf("7345") > -1 ||
                        pPrinterData.ModelName.IndexOf("7328") > -1 ||
                        pPrinterData.ModelName.IndexOf("7335") > -1 ||
                        pPrinterData.ModelName.IndexOf("7232") > -1 ||
                        pPrinterData.ModelName.IndexOf("7242") > -1 ||
                        pPrinterData.ModelName.IndexOf("Color 550") > -1 ||
                        pPrinterData.ModelName.IndexOf("5222") > -1 ||
                        pPrinterData.ModelName.IndexOf("5225") > -1 ||
                        pPrinterData.ModelName.IndexOf("5230") > -1 ||
                        pPrinterData.ModelName.IndexOf("Phaser 6280") > -1 ||
                        pPrinterData.ModelName.IndexOf("7125") > -1 ||
                        pPrinterData.ModelName.IndexOf("D95") > -1 ||
                        pPrinterData.ModelName.IndexOf("D110") > -1 ||
                        pPrinterData.ModelName.IndexOf("D125") > -1)
                    {
                        string outPCLFilePath_direct = Path.GetTempPath() + "dwnAndaleTTF.prn";
                        if (!bExportToFile)
                        {
                            strPCLFilePath = outPCLFilePath_direct;
                        }
                        else
                        {
                            outPCLFilePath_direct = strPCLFilePath;
                        }
                        int val = TtfDirectDownloadFormat(outPCLFilePath_direct);
                        if (val != -1)
                        {
                            return 0;
                        }
                    }

                    if (!bExportToFile)
                    {
                        strPCLFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
                    }

                    string outPCLFilePath = Path.GetTempPath() + "tmpPcl.tmp";
                    // The intermediate tmpPcl.tmp is deleted on conversion failure and again after
                    // the PCL writer has copied it.
                    ret = (int)_converterUtil.TtfToPCL(szFileName, outPCLFilePath, pPrinterData.PCLFormat16Support);

                    if (ret != 0)
                    {
                        File.Delete(outPCLFilePath);
                        return INVALID_TTF_FILE;
                    }

                    bIsMacro = false;
                    if (ret == 0)
                    {
                        SendPCLFontsToFILE(outPCLFilePath,
                        szFontName,
                        bExportToFile,
                        bIsMacro,
                        destination,
                        pFontData.FontID,
                        bPCLFontID,
                        bDiscPCLMacro,
                        APPEND_FLAG,
                        pPrinterData,
                        ref strPCLFilePath);
                    }

                    File.Delete(outPCLFilePath);
                    return ret;
                }
                else if (pFontData.TargetPDLType == FontData.SupportedPDLType.PSANDPCL)
                {
                    // Both halves are appended to one file, PCL first: a download starts it empty
                    // and names it once, so it is sent once.
                    //Generate PCL file
                    if (!bExportToFile)
                    {
                        strPCLFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
                        File.Delete(strPCLFilePath);
                    }

                    string outPCLFilePath = Path.GetTempPath() + "tmpPcl.tmp";
                    ret = (int)_converterUtil.TtfToPCL(szFileName, outPCLFilePath, pPrinterData.PCLFormat16Support);
                    if (ret != 0)
                    {
                        File.Delete(outPCLFilePath);
                        return INVALID_TTF_FILE;
                    }

                    bIsMacro = false;

                    if (ret == 0)
                    {
                        // Setting bExportToFile makes the PCL writer append to the file just
                        // emptied above and skips the PS path assignment below, so the PS half is
                        // appended to that same file.
                        bExportToFile = true;
                        SendPCLFontsToFILE(outPCLFilePath,
                        szFontName,
                        bExportToFile,
                        bIsMacro,
                        destination,
                        pFontData.FontID,
                        bPCLFontID,
                        bDiscPCLMacro,
                        APPEND_FLAG,
                        pPrinterData,
                        ref strPCLFilePath);
                    }

                    File.Delete(outPCLFilePath);

                    //Generate PS file
                    if (!bExportToFile)
                    {
                        strPrnFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
                    }
                    // The PS conversion reuses the name tmpPcl.tmp, free again after the delete
                    // above.
                    string psFilePath = Path.GetTempPath() + "tmpPcl.tmp";
                    ret = (int)_converterUtil.TtfToPFA(szFileName, psFilePath);
                    if (ret != 0)
                    {
                        File.Delete(psFilePath);
                        return INVALID_TTF_FILE;
                    }

                    StringBuilder sFontName = new StringBuilder(256);
                    ret = (int)_converterUtil.GetFontTypeName(psFilePath, sFontName, ref FontType);
                    if (ret != 0)
                    {
                        File.Delete(psFilePath);
                        return INVALID_TTF_FILE;
                    }

                    szFontName = sFontName.ToString();

                    if (ret == 0)
                    {
                        SendPSFontsToFILE(psFilePath, szFontName, bExportToFile, destination, bIsNSeries, ref strPCLFilePath);
                    }

                    return ret;
                }
            }

            //no Macro.
            if (HasExt(szFileName, EXT_EXP))
            {
                // Reached by types without a branch above, such as the DIRECT_DOWNLOAD_FILE type
                // of a .exp file, or a TrueType file with neither a PS/PCL flag nor a combined
                // target.
                return DIRECT_DOWNLOAD_FILE;
            }
            else if (HasExt(szFileName, EXT_FRM))
            {
                return INVALID_PS_FILE;
            }
            return ret;
        }

        /// <summary>
        /// Builds a PS-style name by putting a hyphen before the last word and removing every
        /// blank: "Times New Roman" has its last blank at 9, becomes "Times New- Roman", then
        /// "TimesNew-Roman". A name with no inner blank is only trimmed.
        /// </summary>
        public string TrimPsFontName(string strFontName)
        {
            strFontName = strFontName.Trim();
            int lastBlank = strFontName.LastIndexOf(" ");
            if (lastBlank > 0)
            {
                strFontName = strFontName.Insert(lastBlank, "-");
                strFontName = strFontName.Replace(" ", "");
            }
            return strFontName;
        }

        /// <summary>
        /// The comparison ignores case, so ".PRN" counts as ".prn".
        /// </summary>
        private bool HasExt(string szFilename, string szExt)
        {
            return szFilename.EndsWith(szExt, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes header, the whole source file as text and a trailer; APPEND_FLAG picks appending
        /// over overwriting. Returns false only when the source does not exist. The target becomes
        /// tmpPrintFile.tmp unless the path contains ".exp", matched case-sensitively unlike
        /// HasExt.
        /// </summary>
        private bool SendPSFontsToFILE(string lpcszFileName,
                                string lpszFontName,
                                bool APPEND_FLAG,
                                int destination,
                                bool bIsNSeries,
                                ref string strPrnFilePath)
        {
            string strTerminal = "";

            if (!File.Exists(lpcszFileName))
                return (false);

            if (strPrnFilePath.IndexOf(".exp") == -1)
            {
                strPrnFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
            }

            //Add :/disk0 for NPx
            string strForNP2ndCmd = "";
            // Disk and non-N-series cartridge targets call download_font with the name as a PS
            // string and start with the start marker; the N-series header opens the target file
            // itself and needs no markers, and destination 2 only starts the persistent job.
            switch (destination)
            {
                case 0:
                    strTerminal = String.Format("{0} ({1})download_font\r\n{2}",
                        strDiskDownload, lpszFontName, strStartString);
                    break;
                case 1:
                    if (bIsNSeries == true)
                    {
                        strTerminal = strFlashDownload4NP1;
                        strForNP2ndCmd = String.Format("/fd(%%cartridge%%fonts/{0}) (w) file def\r\n", lpszFontName);
                        strTerminal += strForNP2ndCmd + strFlashDownload4NP2;
                    }
                    else
                    {
                        strTerminal = String.Format("{0} ({1})download_font\r\n{2}",
                            strFlashDownload, lpszFontName, strStartString);
                    }
                    break;
                case 2:
                    strTerminal = strRAMDownload;
                    break;
            }

            // ReadAllText decodes the file as text, UTF-8 by default with byte-order-mark
            // detection, so the content written back is that decoded text.
            string fileBuff = File.ReadAllText(lpcszFileName);

            string finalmsg = "";
            // The EOF marker ends the download_font copy loop; the other headers need only a
            // closing line break. Any other destination value leaves header and trailer empty.
            switch (destination)
            {
                case 0:
                    finalmsg = strEndString;
                    break;
                case 1:
                    if (bIsNSeries == true)
                    {
                        finalmsg = "\r\n";
                    }
                    else
                    {
                        finalmsg = strEndString;
                    }
                    break;
                case 2:
                    finalmsg = "\r\n";
                    break;
            }

            if (APPEND_FLAG)
            {
                File.AppendAllText(strPrnFilePath, strTerminal + fileBuff + finalmsg);
            }
            else
            {
                File.WriteAllText(strPrnFilePath, strTerminal + fileBuff + finalmsg);
            }

            return true;
        }

        /// <summary>
        /// Builds a PJL/PCL download file: an optional UEL and PJL header, PJL file-system commands
        /// with the target name and byte count, an ID command, the raw font or macro bytes, and a
        /// closing sequence. The target path follows the same .exp rule as SendPSFontsToFILE.
        /// </summary>
        private bool SendPCLFontsToFILE(string lpcszFileName,
                                    string lpszFontName,
                                    bool APPEND_FLAG,
                                    bool bIsMacro,
                                    int destination,
                                    int FontMacroID,
                                    bool bPCLFontID,
                                    bool bDiscPCLMacro,
                                    bool bAddPCLMacroID,
                                    PrinterData pPrinterData,
                                    ref string strPCLFilePath
                                    )
        {
            string strSize = "";

            FileInfo fileInfo = new FileInfo(lpcszFileName);

            long SIZE = fileInfo.Length;

            // SIZE is the byte count given to FSDOWNLOAD, so it includes the ID command and the ID
            // part of the trailer that sit between the header and the final UEL. Font: ESC*c{id}D
            // plus ESC*c5F is 9 + digits, so ID 123 with a 1000-byte file gives 1012. Macro
            // without disc macros: ESC&f{id}y0X plus ESC&f{id}y1x10X is 15 + 2 × digits. The four
            // listed models add nothing for macros.
            if (bPCLFontID && destination != 2)
            {
                strSize = FontMacroID.ToString();
                if (bIsMacro == false || (pPrinterData.ModelName.IndexOf("6605") <= -1 &&
                        pPrinterData.ModelName.IndexOf("6600") <= -1 && pPrinterData.ModelName.IndexOf("3610") <= -1 && pPrinterData.ModelName.IndexOf("3615") <= -1))
                {
                    if (bIsMacro == true)
                    {
                        if (bDiscPCLMacro == false)
                        {
                            SIZE += 15 + 2 * strSize.Length;
                        }

                        if (bAddPCLMacroID && bDiscPCLMacro)
                        {
                            SIZE += 4 + strSize.Length;
                        }
                    }
                    else
                    {
                        SIZE += 9 + strSize.Length;
                    }
                }
            }

            lpszFontName = lpszFontName.Trim();

            string pjlstatus = "";
            string pjlfilemanagementcmd = "";

            // PJL Cmd to install type to font.
            if (bIsMacro == false)
            {
                // Fonts always start with the UEL and a PJL header; macros get only the bare UEL
                // and only on the four listed models, so other macros begin directly with the
                // file-system commands.
                pjlstatus = "\u001B%-12345X@PJL\n" +
                    "@PJL COMMENT XRXbegin\n" +
                    "@PJL COMMENT OID_ATT_START_SHEET OID_VAL_JOB_SHEET_NONE\n" +
                    "@PJL COMMENT OID_ATT_ACCOUNTING_INFORMATION \"FMUUSER|042FMUACCOUNT\"\n" +
                    "@PJL COMMENT XRXend\n";
            }
            else
            {
                if (pPrinterData.ModelName.IndexOf("6605") > -1 ||
                    pPrinterData.ModelName.IndexOf("6600") > -1 || pPrinterData.ModelName.IndexOf("3610") > -1 || pPrinterData.ModelName.IndexOf("3615") > -1)
                {
                    pjlstatus = "\u001B%-12345X@PJL\n";
                }
            }

            // Destination 0 writes to volume 0: and creates the pcl folders first; destination 1
            // writes to volume 1: except on the four listed models, which use 0:; destination 2
            // adds no file-system command, so the data goes straight into the job.
            switch (destination)
            {
                case 0:
                    if (bIsMacro == true)
                    {
                        pjlfilemanagementcmd = string.Format("@PJL FSMKDIR NAME=\"0:\\pcl\"\r\n@PJL FSMKDIR NAME=\"0:\\pcl\\macros\"\r\n@PJL FSDOWNLOAD FORMAT:BINARY NAME=\"0:\\pcl\\macros\\{0}\" SIZE={1}\r\n",
                            lpszFontName, SIZE);
                    }
                    else
                    {
                        pjlfilemanagementcmd = string.Format("@PJL FSMKDIR NAME=\"0:\\pcl\"\r\n@PJL FSMKDIR NAME=\"0:\\pcl\\fonts\"\r\n@PJL FSDOWNLOAD FORMAT:BINARY NAME=\"0:\\pcl\\fonts\\{0}\" SIZE={1}\r\n",
                            lpszFontName, SIZE);
                    }
                    break;
                case 1:
                    if (bIsMacro == true)
                    {
                        if (pPrinterData.ModelName.IndexOf("6605") > -1 ||
                        pPrinterData.ModelName.IndexOf("6600") > -1 || pPrinterData.ModelName.IndexOf("3610") > -1 || pPrinterData.ModelName.IndexOf("3615") > -1)
                        {
                            pjlfilemanagementcmd = string.Format("@PJL FSMKDIR NAME=\"0:\\pcl\"\r\n@PJL FSMKDIR NAME=\"0:\\pcl\\macros\"\r\n@PJL FSDOWNLOAD FORMAT:BINARY NAME=\"0:\\pcl\\macros\\{0}\" SIZE={1}\r\n",
                            lpszFontName, SIZE);
                        }
                        else
                        {
                            pjlfilemanagementcmd = string.Format("@PJL FSMKDIR NAME=\"1:\\pcl\\fonts\"\r\n@PJL FSDOWNLOAD FORMAT:BINARY NAME=\"1:\\pcl\\macros\\{0}\" SIZE={1}\r\n",
                            lpszFontName, SIZE);
                        }
                    }
                    else
                    {
                        if (pPrinterData.ModelName.IndexOf("6605") > -1 ||
                        pPrinterData.ModelName.IndexOf("6600") > -1 || pPrinterData.ModelName.IndexOf("3610") > -1 || pPrinterData.ModelName.IndexOf("3615") > -1)
                        {
                            pjlfilemanagementcmd = string.Format("@PJL FSMKDIR NAME=\"0:\\pcl\" FSMKDIR NAME=\"0:\\pcl\\fonts\"\r\n@PJL FSDOWNLOAD FORMAT:BINARY NAME=\"0:\\pcl\\fonts\\{0}\" SIZE={1}\r\n",
                            lpszFontName, SIZE);
                        }
                        else
                        {
                            pjlfilemanagementcmd = string.Format("@PJL FSMKDIR NAME=\"1:\\pcl\\fonts\"\r\n@PJL FSDOWNLOAD FORMAT:BINARY NAME=\"1:\\pcl\\fonts\\{0}\" SIZE={1}\r\n",
                            lpszFontName, SIZE);
                        }
                    }
                    break;
                case 2:
                    break;
            }

            //Only .prn cannot direct download, needs to make new file.
            //Except of ".frm" cases, this is necessary for .exp cases.
            if (strPCLFilePath.IndexOf(".exp") == -1)
            {
                strPCLFilePath = Path.GetTempPath() + "tmpPrintFile.tmp";
            }

            string toFile = pjlstatus;
            if (!bIsMacro && pjlstatus.Length == 0)
            {
                return false;
            }

            if (destination != 2)
            {
                toFile += pjlfilemanagementcmd;
            }

            // In PCL, ESC*c{id}D sets the soft-font ID; for macros ESC&f{id}y selects the macro ID
            // and 0X starts its definition. The command goes right before the data so the
            // definition that follows takes that ID.
            if (bPCLFontID == true)
            {
                string sMacroIDCmd = "";
                if (bIsMacro == true)
                {
                    if (pPrinterData.ModelName.IndexOf("6605") <= -1 &&
                    pPrinterData.ModelName.IndexOf("6600") <= -1 && pPrinterData.ModelName.IndexOf("3610") <= -1 && pPrinterData.ModelName.IndexOf("3615") <= -1 && bDiscPCLMacro == false)
                    {
                        sMacroIDCmd = string.Format("\u001B&f{0}y0X", FontMacroID);
                    }
                    if (bAddPCLMacroID && bDiscPCLMacro)
                    {
                        sMacroIDCmd = string.Format("\u001B&f{0}y", FontMacroID);
                    }
                }
                else
                {
                    sMacroIDCmd = string.Format("\u001B*c{0}D", FontMacroID);// install symbol set
                }

                toFile += sMacroIDCmd;
            }

            // The header is written as ASCII; any non-ASCII character in the font name becomes
            // '?'.
            if (APPEND_FLAG)
            {
                File.AppendAllText(strPCLFilePath, toFile, Encoding.ASCII);
            }
            else
            {
                File.WriteAllText(strPCLFilePath, toFile, Encoding.ASCII);
            }

            toFile = "";

            int iBUFLEN = 1024;

            //Copy binary font to dest
            using (var fileStream = new FileStream(lpcszFileName, FileMode.Open, FileAccess.Read))
            {
                // The font or macro is copied unchanged in 1024-byte blocks through a second
                // stream opened for append after the header; closing targetStream flushes it
                // before the trailer is appended.
                FileStream targetStream = new FileStream(strPCLFilePath, FileMode.Append, FileAccess.Write);
                using (var reader = new BinaryReader(fileStream, new ASCIIEncoding()))
                {
                    BinaryWriter writer = new BinaryWriter(targetStream, new ASCIIEncoding());
                    byte[] bytes = reader.ReadBytes(iBUFLEN);

                    while (bytes.Length != 0)
                    {
                        // Write to target...
                        writer.Write(bytes);
                        bytes = reader.ReadBytes(iBUFLEN);
                    }
                }

                targetStream.Close();
                fileStream.Close();
            }

            toFile = "";

            // Fonts end with ESC*c5F, making the soft font permanent, then the UEL. Macros without
            // disc macros end their definition with 1X and make it permanent with 10X, spelled
            // with X or x depending on model; the four listed models and disc macros end with the
            // UEL alone.
            if (bPCLFontID == true)
            {
                if (bIsMacro == true)
                {
                    if (pPrinterData.ModelName.IndexOf("6605") > -1 ||
                    pPrinterData.ModelName.IndexOf("6600") > -1 ||
                    pPrinterData.ModelName.IndexOf("3610") > -1 ||
                    pPrinterData.ModelName.IndexOf("3615") > -1)
                    {
                        toFile = "\u001B%-12345X";
                    }
                    else
                    {
                        //Foomatic
                        // Workaround for printer, macro can not be removed after soft reset, after all disable it
                        if (!bDiscPCLMacro)
                        {
                            // different syntax in different models.

                            if (pPrinterData.ModelName.IndexOf("4620") > -1 ||
                                pPrinterData.ModelName.IndexOf("4600") > -1 ||
                                pPrinterData.ModelName.IndexOf("4250") > -1 ||
                                pPrinterData.ModelName.IndexOf("4260") > -1 ||
                                pPrinterData.ModelName.IndexOf("3635") > -1 ||
                                pPrinterData.ModelName.IndexOf("4150") > -1 ||
                                pPrinterData.ModelName.IndexOf("3730") > -1 ||
                                pPrinterData.ModelName.IndexOf("3740") > -1)
                            {
                                toFile = string.Format("\u001B&f{0}y1X10X\u001B%-12345X", FontMacroID);
                            }
                            else
                            {
                                toFile = string.Format("\u001B&f{0}y1x10X\u001B%-12345X", FontMacroID);
                            }
                        }
                        else
                        {
                            toFile = "\u001B%-12345X";
                        }
                    }
                }
                else
                {
                    toFile = "\u001B*c5F\u001B%-12345X";
                }
            }
            else
            {
                //Foomatic: Neither a macro nor a soft font ID is defined so we
                //          simply put the UEL command instead, too.
                toFile = "\u001B%-12345X";
            }

            // With no encoding given this writes UTF-8 without a byte-order mark; every trailer is
            // ASCII, so the bytes are the same.
            File.AppendAllText(strPCLFilePath, toFile);

            return true;
        }

        /// <summary>
        /// Writes a PJL FSDOWNLOAD header naming 0:\fonts and the font's byte count, then the font
        /// bytes, into filename and returns 0; -1 means nothing was written and
        /// PrepareForDownloading converts with TtfToPCL instead. The font path comes from array,
        /// and only the four listed ANMD TrueType names qualify.
        /// </summary>
        private int TtfDirectDownloadFormat(string filename)
        {
            int i = 0;
            string first_part = "";
            string[] array = new string[0];
            string PJL_end = "";
            string second_string = "";

            // With no font file listed there is nothing to download directly.
            if (!File.Exists(filename) || array.Length == 0)
                return (-1);

            if (!first_part.Contains(array[i]))
            {
                first_part += "\\";
                second_string = first_part;

                first_part = array[i];
                if (first_part.Contains("FD:"))
                {
                    string temp_string = "";
                    int count = 0;

                    char[] file_names = first_part.ToCharArray();
                    while (first_part.Length > count)
                    {
                        // Drops each "FD:" prefix and one backslash after it, keeping the rest:
                        // "FD:\ANMDJ.ttf" becomes "ANMDJ.ttf".
                        if (file_names[count] == 'F' && file_names[count + 1] == 'D' && file_names[count + 2] == ':')
                        {
                            count += 3;
                            if (file_names[count] == '\\')
                                count++;
                            continue;
                        }
                        temp_string += file_names[count];
                        count++;
                    }
                    // PJL_end, the text from "ANMD" onwards, becomes the file name on the printer.
                    int start_point = temp_string.IndexOf("ANMD");
                    if (start_point > -1)
                    {
                        PJL_end = temp_string.Substring(start_point);
                    }
                    first_part = temp_string;
                }
                else
                {
                    if (array[i].Contains("ANMD") == false)
                    {
                        i++;
                        return (-1);
                    }
                    int start_point = array[i].IndexOf("ANMD");
                    if (start_point > -1)
                    {
                        PJL_end = array[i].Substring(start_point);
                    }
                }
            }
            else //if the name does not match then try in the ./prcl directory
            {
                i = 0;
                if (array[i].Contains("ANMD") == false)
                {
                    i++;
                    return (-1);
                }

                int start_point = array[0].IndexOf("ANMD");
                if (start_point > -1)
                {
                    PJL_end = array[0].Substring(start_point);
                }
            }
            i++;

            if (first_part.Contains("ANMDJ.ttf") || first_part.Contains("ANMDK.ttf") || first_part.Contains("ANMDS.ttf") || first_part.Contains("ANMDT.ttf"))
            {
                //Compose out put PJL command
                string header = "\\x1B%-12345X@PJL FSMKDIR NAME =\"0:\\fonts\"\n@PJL FSDOWNLOAD FORMAT:\n                BINARY SIZE =";

                FileInfo file = new FileInfo(first_part);
                long file_size = file.Length;
                header += file_size.ToString();

                string names_list = " NAME = \"0:\\fonts\\";

                header = header + names_list + PJL_end + "\"";

                File.WriteAllText(filename, header + "\n", Encoding.ASCII);


                int BUFFERSIZE = 1024;
                //Copy binary font to dest
                using (var fileStream = new FileStream(first_part, FileMode.Open, FileAccess.Read))
                {
                    FileStream targetStream = new FileStream(filename, FileMode.Append, FileAccess.Write);
                    using (var reader = new BinaryReader(fileStream, new ASCIIEncoding()))
                    {
                        BinaryWriter writer = new BinaryWriter(targetStream, new ASCIIEncoding());
                        byte[] bytes = reader.ReadBytes(BUFFERSIZE);

                        while (bytes.Length != 0)
                        {
                            // Write to target...
                            writer.Write(bytes);
                            bytes = reader.ReadBytes(BUFFERSIZE);
                        }
                    }

                    targetStream.Close();
                    fileStream.Close();
                }
                first_part = second_string;
                return (0);
            }
            return (-1);
        }

        /// <summary>
        /// Reads the list through Lowend_FontUtil over a socket with the indexes passed as 0, or
        /// over SNMP with community "public" and the given walk indexes. Each entry with a
        /// non-blank name becomes a FontData, and IsFontsLoaded is set when at least one was kept.
        /// </summary>
        private FontListData ReadPrinterFonts_Internal(string pIPAddress, int pStartingIndex,
            int pFlashIndex, int pNameIndex, bool isReadFromSocket = false)
        {
            FontListData fontList = new FontListData();
            fontList.IsFontsLoaded = false;

            List<Font_data> listFontData;

            if (isReadFromSocket)
            {
                IFontUtil fontUtil = new Lowend_FontUtil();
                listFontData = fontUtil.GetPrinterFontList(pIPAddress, 0, 0, 0);
            }
            else
            {
                SNMPFontUtil snmpFontUtil = new SNMPFontUtil(pIPAddress, _snmpV3Info, 30000, "public");

                listFontData = snmpFontUtil.GetPrinterFontList(pIPAddress, pStartingIndex,
                    pFlashIndex, pNameIndex);
            }

            Logger.Log(pIPAddress + "GetFonts Call...");

            foreach (Font_data font in listFontData)
            {
                if (font.Font_Name.Trim().Length > 0)
                {
                    // The enum fields are plain casts of the integers read, so a value with no
                    // named member keeps its number.
                    FontData winFont = new FontData()
                    {
                        FontName = font.Font_Name,
                        CopyRight = font.CopyRight,
                        FontID = font.FontID,
                        Index = font.Index,
                        PDLType = (FontData.SupportedPDLType)font.FontType,
                        StorageType = (FontData.SupportedStorageType)font.StorageType,
                        PersistenceType = (FontData.SupportedPersistenceType)font.PersistenceStatus
                    };

                    fontList.Add(winFont);
                    // Only permanent fonts are logged one by one.
                    if (winFont.PersistenceType == FontData.SupportedPersistenceType.Permanent)
                    {
                        Logger.Log(pIPAddress + winFont.PDLType
                            + ":Font Name: " + winFont.FontName + " - Index: " + winFont.Index.ToString());
                    }
                }
            }

            if (fontList.Count > 0)
            {
                fontList.IsFontsLoaded = true;
            }
            return fontList;
        }

        /// <summary>
        /// Runs the same classification and PrepareForDownloading as SendFontToPrinter, writing the
        /// same temp or export files, but sends nothing and only turns the preparation result into
        /// an error code. It does not reset destination, so a value of 1 left by an earlier call is
        /// used again.
        /// </summary>
        public FontUtility.eFontErrorCode CheckForFontFileValid(PrinterData pPrinterData, FontData pFontData,
            bool bExportToFile = false, string strExportFilePath = "",
            FontData.SupportedPDLType FontTypeFlag = FontData.SupportedPDLType.Unknown_PDL)
        {
            bool bPCLFontID;
            bool bDiscPCLMacro;
            bool bIsNSeries;

            if (pPrinterData.PCLFontID == 1)
            {
                bPCLFontID = true;
            }
            else
            {
                bPCLFontID = false;
            }

            if (pPrinterData.PCLMacro == 1)
            {
                bDiscPCLMacro = true;
            }
            else
            {
                bDiscPCLMacro = false;
            }

            if (pPrinterData.nPCLList == 1)
            {
                bIsNSeries = true;
            }
            else
            {
                bIsNSeries = false;
            }

            ConverterUtil.PrintingFontType PrintingFontType = new ConverterUtil.PrintingFontType();

            StringBuilder fontName = new StringBuilder(256);
            string szFilename = pFontData.FontFilePath;
            //check file type
            if (_converterUtil.GetFontTypeName(szFilename, fontName, ref PrintingFontType) != 0)
            {
                if (HasExt(szFilename, EXT_PRN) || HasExt(szFilename, EXT_EXP))
                {
                    if (HasExt(szFilename, EXT_PRN))
                    {
                        PrintingFontType.Type = TYPE_OVERLAY;
                    }
                    else
                    {
                        PrintingFontType.Type = DIRECT_DOWNLOAD_FILE;
                    }
                }
                else
                {
                    if (!HasExt(szFilename, EXT_PRN) || !HasExt(szFilename, EXT_EXP))
                    {
                        return (FontUtility.eFontErrorCode.eFileExtentionNotSupprted);
                    }
                }
            }

            string szFontName = fontName.ToString();

            List<string> ListofFilesToDownload = new List<string>();
            int nRet;

            string strPCLTempFilePath = "";
            string strPSTempFilePath = "";

            if (bExportToFile)
            {
                strPCLTempFilePath = strExportFilePath;
                strPSTempFilePath = strExportFilePath;
            }

            nRet = PrepareForDownloading(szFilename, szFontName, PrintingFontType, bExportToFile,
            bPCLFontID, bIsNSeries, bDiscPCLMacro, pPrinterData, pFontData,
            ref strPSTempFilePath, ref strPCLTempFilePath, FontTypeFlag);
            switch (nRet)
            {
                case INVALID_PS_FILE: return FontUtility.eFontErrorCode.eInvalidPSFile;
                case INVALID_TTF_FILE: return FontUtility.eFontErrorCode.eInvalidTTFFile;
                case INVALID_PCL_FILE: return FontUtility.eFontErrorCode.eInvalidPCLFile;
                case INVALID_FONT_FILE: return FontUtility.eFontErrorCode.eInvalidFontFile;
                case INVALID_MACRO_FILE: return FontUtility.eFontErrorCode.eInvalidMacroFile;
                case DIRECT_DOWNLOAD_FILE: ListofFilesToDownload.Add(szFilename); break;
                default: break;
            }

            return FontUtility.eFontErrorCode.eSuccess;
        }

        /// <summary>
        /// Each error has its own bit and eSuccess is 0; the methods here return a single value at
        /// a time.
        /// </summary>
        [Flags]
        public enum eFontErrorCode
        {
            eSuccess = 0,
            ePSFailed = 0x1,
            ePCLFailed = 0x2,
            eInvalidPSFile = 0x4,
            eInvalidTTFFile = 0x8,
            eInvalidPCLFile = 0x10,
            eInvalidFontFile = 0x20,
            eInvalidMacroFile = 0x40,
            eNoSupport = 0x80,
            eFileExtentionNotSupprted = 0x100,
            eSendFailed = 0x200,
        };

        /// <summary>
        /// Nothing is released; the converter and the static cache are left as they are.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
