using System;
using System.Collections.Generic;
using System.Linq;
using Lextm.SharpSnmpLib;

namespace FMUSnmpUtil
{
    public class SNMPFontUtil
    {
        private ISNMPClient m_snmp = null;
        private string m_sIPAddress = string.Empty;
        private string m_sProduct = string.Empty;

        private int FONT_LIST_GROWTH = 256;

        private const string LJ_PCL_FONT_INFO = "1.3.6.1.4.1.253.8.57.3.1.1";
        private const string FONTNAME_PREFIX = "1.3.6.1.4.1.253.8.51.5.1.1.4";

        private const string FIXED_RAM_TYPE = "1.3.6.1.2.1.25.2.1.1";

        private const int FONT_TYPE_PRIVATE = 100;
        private const int FONT_TYPE_BUILTIN = 6;
        private const int FONT_TYPE_PRINTERFONT = 3;

        private const int PERSISTENCE_TEMPORARY = 3;
        private const int PERSISTENCE_STATIONARY = 4;
        private const int PERSISTENCE_WORMFONT = 5;

        private const int STORAGE_RAM = 1;
        private const int STORAGE_HDD = 2;
        private const int STORAGE_FIXEDRAM = 3;
        private const int STORAGE_FLASH = 4;

        /// <summary>
        /// Constructor
        /// </summary>
        public SNMPFontUtil(string ipAddress, SNMPV3Info snmpV3Info, UInt16 timeout = 30000, string cmtyStr = "public")
        {
            m_sIPAddress = ipAddress;
            m_snmp = SNMPClient.GetSNMPClient(m_sIPAddress, snmpV3Info, timeout, cmtyStr);
        }

        /// <summary>
        /// Delete font
        /// </summary>
        /// <param name="ipaddr">Maybe ipv4 or ipv6 address</param>
        /// <param name="index">font index</param>
        /// <returns>0 for pass or others for error code</returns>
        public int DeleteFont(string ipaddr, int index)
        {
            int result = 1;
            // The index is embedded in a command string that names the font-info table. The action
            // code and this string are sent together in one Set request.
            string command = string.Format("OI={0}:OV={1}:", LJ_PCL_FONT_INFO, index);

            string SNMP_ACTION_OID = "1.3.6.1.4.1.253.8.53.5.2.1.2.1";
            string SNMP_EXECUTE_COMBIIUNTERPRINTER = "1.3.6.1.4.1.253.8.53.5.2.1.3.1";

            List<Variable> varList = new List<Variable>();
            varList.Add(new Variable(new ObjectIdentifier(SNMP_ACTION_OID), new Integer32(1902)));
            varList.Add(new Variable(new ObjectIdentifier(SNMP_EXECUTE_COMBIIUNTERPRINTER), new OctetString(command)));

            // Returns 0 only when the Set succeeds. A missing client or a failed Set both give 1.
            // The ipaddr argument is not used; the client created in the constructor is used
            // instead.
            if (m_snmp != null && m_snmp.Set(varList))
                result = 0;

            return result;
        }

        /// <summary>
        /// Get printer font list.
        /// </summary>
        /// <param name="ipAddress">loaded printer ip address</param>
        /// <returns>list of fonts found on the printer</returns>
        public List<Font_data> GetPrinterFontList(string ipAddress, int StartingIndex, int FlashIndex, int NameIndex)
        {
            FONT_DATA_LIST list = new FONT_DATA_LIST();
            List<Font_data> lst = new List<Font_data>();
            // The return code is ignored. On failure the list keeps NumberOfFonts at its default,
            // so the loop below adds nothing.
            this.GetPrinterFontListNative(ipAddress, ref list, StartingIndex, FlashIndex, NameIndex);
            for (int i = 0; i < list.NumberOfFonts; i++)
            {
                Font_data record = new Font_data();
                record.Font_Name = list.List[i].Font_Name;
                record.FontID = list.List[i].FontID;
                record.Index = list.List[i].Index;
                record.FontType = list.List[i].FontType;
                record.PersistenceStatus = list.List[i].PersistenceStatus;
                record.StorageType = list.List[i].StorageType;
                lst.Add(record);
            }
            return lst;
        }

        /// <summary>
        /// Get printer font list
        /// </summary>
        /// <param name="ipAddr">loaded printer ip address</param>
        /// <param name="FontList">containt of font list</param>
        /// <returns>0 for pass or others for error code</returns>
        private int GetPrinterFontListNative(string ipAddr, ref FONT_DATA_LIST FontList, int StartingIndex, int FlashIndex, int NameIndex)
        {
            int retVal = -1;
            // Eight MemType slots are all set to -1 so that unmatched slots never equal a real
            // storage index.
            FontInMem MemIndices = new FontInMem(8, 50);
            for (int i = 0; i < 8; i++)
                MemIndices.MemType[i] = -1;

            retVal = GetMemoryIndices(ref MemIndices, FlashIndex, ipAddr, "");

            if (retVal >= 0)
                retVal = FillFontList(ref MemIndices, ref FontList, ipAddr, "", StartingIndex, NameIndex);

            return retVal;
        }

        /// <summary>
        /// Get memory indices
        /// </summary>
        /// <param name="MemIndices">memory indices</param>
        /// <param name="FlashIndex">flash index</param>
        /// <param name="ipAddr">loaded printer ip address</param>
        /// <param name="sCommunityNameOverride">community name</param>
        /// <returns>0 for pass or others for error code</returns>
        private int GetMemoryIndices(ref FontInMem MemIndices, int FlashIndex, string ipAddr, string sCommunityNameOverride)
        {
            MemIndices.HDDIndexCount = -1;
            int MIndex;
            SimpleOID oid = new SimpleOID();
            oid.oid = SnmpConstants.SNMP_STORAGE_TYPE;

            // The walk starts at the column OID itself and GetNext moves oid forward one row per
            // call. It stops when the returned OID leaves the column or when GetNext fails. Either
            // way the method returns 0, so a printer with no storage rows still counts as success.
            while (m_snmp != null && m_snmp.GetNext(ref oid))
            {
                // Any substring match counts as still inside the column. An OID that only contains
                // the column OID somewhere in its middle would also keep the loop going.
                if (oid.oid.IndexOf(SnmpConstants.SNMP_STORAGE_TYPE) == -1)
                {
                    break;
                }
                MIndex = GetOIDLastIndex(oid.oid);
                String data = oid.data;
                if (string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_HARDDISK, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_HD_GREEN, StringComparison.OrdinalIgnoreCase))
                {
                    MemIndices.MemType[2] = MIndex;
                    MemIndices.HDDIndexCount++;
                    // HDDIndexCount starts at -1 and is incremented before the store, so the first
                    // disk index lands in slot 0. The search in FillFontList runs k from 0
                    // to HDDIndexCount inclusive, and not at all while it is -1.
                    MemIndices.HDDIndexArr[MemIndices.HDDIndexCount] = MIndex;
                }
                else if (string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_FLASH, StringComparison.OrdinalIgnoreCase))
                {
                    MemIndices.MemType[4] = MIndex;
                }
                else if (string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_VIRTUAL, StringComparison.OrdinalIgnoreCase))
                {
                    MemIndices.MemType[5] = MIndex;
                }
                else if (string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_RAM, StringComparison.OrdinalIgnoreCase))
                {
                    MemIndices.MemType[1] = MIndex;
                }
                else if (string.Equals(data, FIXED_RAM_TYPE, StringComparison.OrdinalIgnoreCase))
                {
                    MemIndices.MemType[3] = MIndex;
                }

                // A FlashIndex above zero replaces any flash index found on the printer; otherwise
                // the flash row found by the walk is kept.
                if (FlashIndex > 0)
                {
                    MemIndices.MemType[4] = FlashIndex;
                }
            } // while enumeration for storage device..
            return 0;
        }

        /// <summary>
        /// Get OID last index
        /// </summary>
        /// <param name="oid">oid string</param>
        /// <returns>-1 if oid is null or empty, otherwise int value of index</returns>
        private int GetOIDLastIndex(string oid)
        {
            if (oid == null || oid == string.Empty)
            {
                return -1;
            }
            // When the string has no dot, LastIndexOf returns -1 and i becomes 0, so the whole
            // string is parsed. A non-numeric last arc throws instead of returning -1.
            int i = oid.LastIndexOf(".") + 1;
            int length = oid.Length - i;
            return int.Parse(oid.Substring(i, length));
        }

        /// <summary>
        /// Fill font list
        /// </summary>
        /// <param name="MemIndices">memory indices</param>
        /// <param name="FontList">containet of font list</param>
        /// <param name="ipAddr">loaded printer ip address</param>
        /// <param name="sCommunityNameOverride">community name</param>
        /// <returns>0 for pass or others for error code</returns>
        private int FillFontList(ref FontInMem MemIndices, ref FONT_DATA_LIST FontList, string ipAddr, string sCommunityNameOverride, int startingIndex, int nameIndex)
        {
            int retVal = -1;
            string beginOID = string.Format("{0}.3.1.{1}", LJ_PCL_FONT_INFO, startingIndex);
            string compareOID = string.Format("{0}.3.1", LJ_PCL_FONT_INFO);
            // iterate the font list..
            int[] iIndex;
            int[] iFType;
            int NumberOfFonts = 0;
            int i = 0;
            int n = 100;
            iIndex = new int[n];
            iFType = new int[n];
            SimpleOID oid = new SimpleOID();
            oid.oid = beginOID;
            while (m_snmp != null && m_snmp.GetNext(ref oid))
            {
                if (oid.oid.IndexOf(compareOID) == -1)
                {
                    break;
                }
                // int.Parse throws on a non-numeric value, so a row whose data is not an integer
                // ends the whole listing with an exception rather than skipping that row.
                if (int.Parse(oid.data) == 3 || int.Parse(oid.data) == 5) //3:Truetype font, 5:downloadable fonts
                {
                    // The arrays start at 100 slots and grow by FONT_LIST_GROWTH (256) whenever they are
                    // full, copying the filled part. For example, the 101st font grows them to 356
                    // and the 357th font grows them to 612.
                    if (NumberOfFonts == n)
                    {
                        n += FONT_LIST_GROWTH;
                        int[] temp = iIndex;
                        iIndex = new int[n];
                        for (i = 0; i < NumberOfFonts; i++)
                            iIndex[i] = temp[i];
                        temp = iFType;
                        iFType = new int[n];
                        for (i = 0; i < NumberOfFonts; i++)
                            iFType[i] = temp[i];
                    }
                    // The font's row index is the last arc of the returned OID. All the per-font
                    // column OIDs below are built from it.
                    iIndex[NumberOfFonts] = GetOIDLastIndex(oid.oid);
                    iFType[NumberOfFonts] = 3;

                    if (int.Parse(oid.data) == 5) //downloadable fonts
                    {
                        iFType[NumberOfFonts] = 5;
                    }
                    NumberOfFonts++;
                }
            }

            FontList.NumberOfFonts = NumberOfFonts;

            // With no fonts, List is left unset and -1 is returned. GetPrinterFontList loops on
            // NumberOfFonts, so it then returns an empty list.
            if (NumberOfFonts == 0)
                return retVal;

            FontList.List = new Font_data[NumberOfFonts];

            // Every field starts at a -2 sentinel, or an empty name. Fonts whose later lookups
            // fail or are skipped keep these values in the result.
            for (i = 0; i < NumberOfFonts; i++)
            {
                FontList.List[i].Font_Name = "";
                FontList.List[i].FontID = -2;
                FontList.List[i].CopyRight = null;
                FontList.List[i].FontType = 0;
                if (iFType[i] == 5)//downloadable fonts
                {
                    FontList.List[i].FontType = FONT_TYPE_PRIVATE;
                }
                FontList.List[i].Index = iIndex[i];
                FontList.List[i].PDLType = -2;
                FontList.List[i].PersistenceStatus = -2;
                FontList.List[i].StorageType = -2;
            }

            for (i = 0; i < NumberOfFonts; i++)
            {
                int lineSpacing = 0;
                List<string> listOID = new List<string>();
                List<string> listDATA = new List<string>();

                string FONTTYPE_OID = string.Format("{0}.4.1.{1}", LJ_PCL_FONT_INFO, FontList.List[i].Index);
                string LINE_SPACINGOID = string.Format("{0}.5.1.{1}", LJ_PCL_FONT_INFO, FontList.List[i].Index);
                string PERSISTENCE_OID = string.Format("{0}.8.1.{1}", LJ_PCL_FONT_INFO, FontList.List[i].Index);
                string FSTORAGEOID = string.Format("{0}.9.1.{1}", LJ_PCL_FONT_INFO, FontList.List[i].Index);
                string FONT_ID_OID = string.Format("{0}.12.1.{1}", LJ_PCL_FONT_INFO, FontList.List[i].Index);

                string FONTTYPE1 = string.Empty;
                string LINESPACING1 = string.Empty;
                string PERSISTENCE1 = string.Empty;
                string FILESTORAGE1 = string.Empty;

                listOID.Add(FONTTYPE_OID);
                listOID.Add(LINE_SPACINGOID);
                listOID.Add(PERSISTENCE_OID);
                listOID.Add(FSTORAGEOID);

                if (m_snmp != null)
                {
                    listDATA = m_snmp.GetList(listOID);
                    if (listDATA != null)
                    {

                        FONTTYPE1 = listDATA[0];
                        LINESPACING1 = listDATA[1];
                        PERSISTENCE1 = listDATA[2];
                        FILESTORAGE1 = listDATA[3];
                        // Types 6 and 54 are added to the base FontType, so a downloadable
                        // built-in font ends up as FONT_TYPE_PRIVATE + FONT_TYPE_BUILTIN, which is
                        // 106.
                        if (int.Parse(FONTTYPE1) == FONT_TYPE_BUILTIN || int.Parse(FONTTYPE1) == 54)
                        {
                            FontList.List[i].FontType += FONT_TYPE_BUILTIN;
                        }
                        else if (int.Parse(FONTTYPE1) == FONT_TYPE_PRINTERFONT)
                        {
                            FontList.List[i].FontType += FONT_TYPE_PRINTERFONT;
                        }
                        else if (int.Parse(FONTTYPE1) == 4)//interpress font will be ignored
                        {
                            continue;
                        }
                        lineSpacing = int.Parse(LINESPACING1);
                        if (int.Parse(PERSISTENCE1) == PERSISTENCE_TEMPORARY)
                        {
                            FontList.List[i].PersistenceStatus = PERSISTENCE_TEMPORARY;
                        }
                        else if (int.Parse(PERSISTENCE1) == PERSISTENCE_STATIONARY)
                        {
                            FontList.List[i].PersistenceStatus = PERSISTENCE_STATIONARY;
                        }
                        else if (int.Parse(PERSISTENCE1) == PERSISTENCE_WORMFONT)
                        {
                            FontList.List[i].PersistenceStatus = PERSISTENCE_WORMFONT;
                        }

                        // MemType slots left at -1 never equal a storage index the printer
                        // reports, so they cannot match. MemType[3] holds the fixed RAM index.
                        if (int.Parse(FILESTORAGE1) == MemIndices.MemType[1])
                        {
                            FontList.List[i].StorageType = STORAGE_RAM;
                        }
                        else if (int.Parse(FILESTORAGE1) == MemIndices.MemType[2])
                        {
                            FontList.List[i].StorageType = STORAGE_HDD;
                        }
                        else if (int.Parse(FILESTORAGE1) == MemIndices.MemType[3])
                        {
                            FontList.List[i].StorageType = STORAGE_FIXEDRAM;
                        }
                        else if (int.Parse(FILESTORAGE1) == MemIndices.MemType[4])
                        {
                            FontList.List[i].StorageType = STORAGE_FLASH;
                        }

                        // This is a fallback for any disk recorded by GetMemoryIndices in slots
                        // 0 to HDDIndexCount of HDDIndexArr.
                        if (FontList.List[i].StorageType == -2 && MemIndices.HDDIndexCount != -1)
                        {
                            for (int k = 0; k <= MemIndices.HDDIndexCount; k++)
                            {
                                if (MemIndices.HDDIndexArr[k] == int.Parse(FILESTORAGE1))
                                {
                                    FontList.List[i].StorageType = STORAGE_HDD;
                                    break;
                                }
                            }
                        }//end if

                        if (m_snmp != null)
                        {
                            // A null or empty answer leaves FontID at -2.
                            string nodeValue = m_snmp.Get(FONT_ID_OID);
                            if (nodeValue != null && nodeValue != "")
                            {
                                FontList.List[i].FontID = int.Parse(nodeValue);
                            }
                        }

                        // The line-spacing value is used as a component of the name OID. When it
                        // is zero or below, the font keeps an empty name.
                        if (lineSpacing > 0)
                        {
                            //Get FontName
                            string sFontName = string.Empty;
                            string sCopyright = string.Empty;
                            // Three name lookups are tried in order, and each later one runs only
                            // if the earlier one returned nothing. The first uses the caller's
                            // nameIndex with last arc 1. The second and third use name index 1
                            // with last arcs 3 and 106.
                            if (!(ReadFontNameCopyRight(sCommunityNameOverride, ipAddr, ref sFontName, ref sCopyright, 1, lineSpacing, nameIndex)))
                            {
                                if (!(ReadFontNameCopyRight(sCommunityNameOverride, ipAddr, ref sFontName, ref sCopyright, 3, lineSpacing, 1)))
                                {
                                    ReadFontNameCopyRight(sCommunityNameOverride, ipAddr, ref sFontName, ref sCopyright, 106, lineSpacing, 1);
                                }
                            }
                            FontList.List[i].Font_Name = sFontName;
                        }

                    }//end if (listDATA != null)
                }//end if(m_snmp ...)
            }//end for each index value
            return 0;
        }

        private bool ReadFontNameCopyRight(string sCommunityNameOverride, string ipAddr, ref string cFontName, ref string cCopyRight, int lastIndx, int strIndex, int nameIndex)
        {
            bool bRC = false;
            // The OID has the form FONTNAME_PREFIX.nameIndex.strIndex.lastIndx. For example,
            // nameIndex 2, strIndex 7 and lastIndx 1 give FONTNAME_PREFIX.2.7.1.
            string sFontNameCopyRightToken = string.Format("{0}.{1}.{2}.{3}", FONTNAME_PREFIX, nameIndex, strIndex, lastIndx);
            if (m_snmp != null)
            {
                string nodeValue = m_snmp.Get(sFontNameCopyRightToken);
                if (nodeValue != null)
                {
                    // cFontName is overwritten even when the value is empty. A failed attempt that
                    // returns "" still resets the name, while a null answer leaves it unchanged.
                    cFontName = nodeValue;
                    bRC = true;
                    if (cFontName == "")
                    {
                        bRC = false;
                    }
                }
            }
            return bRC;
        }
    }
}
