/*
 * Represents one device at an IP address and reads its identity and capabilities over SNMP. The
 * constructor keeps whatever client SNMPClient.GetSNMPClient returns: a v2 client if the v2 ping
 * answers, else a v3 client if the v3 details work, else null. Every query method treats a null
 * client as a device that answers nothing. GetBasicInfo fills the sysObjectID, name and product,
 * and GetDetailedPrinterInfo then reads PDLs, storage and index storage once; because the storage
 * reads branch on the product name, GetBasicInfo has to succeed first. The Get methods only return
 * the cached fields.
 */
namespace FMUSnmpUtil
{
    using System;
    using System.Collections.Generic;
    using System.Net;

    public class PrintingDevice
    {
        /// <summary>
        /// Null when neither SNMP version answered; each query checks it before use.
        /// </summary>
        private ISNMPClient m_snmp;

        /// <summary>
        /// Set only by GetDetailedPrinterInfo after all three reads; while it is false the
        /// GetSupported wrappers read from the device, and once it is true they do nothing.
        /// </summary>
        private bool DetailsAvailable = false;
        private bool PSSupport        = false;
        private bool PCLSupport       = false;
        private bool XPSSupport       = false;
        private bool HDDSupport       = false;
        private bool FlashSupport     = false;
        private bool RAMDiskSupport   = false;
        private bool HDDIndexFound    = false;
        private bool SSDIndexFound    = false;

        /// <summary>
        /// Filled by GetBasicInfo; before that they are empty, so every product-name test below
        /// fails.
        /// </summary>
        private String m_sIPAddress   = string.Empty;
        private String m_sProduct     = string.Empty;
        private String m_sDNSName     = string.Empty;
        private String m_sSysObjId    = string.Empty;
        private String m_sName        = string.Empty;

        public enum ColorSupport
        {
            COLOR_PRINTER,
            MONO_PRINTER,
            COLOR_SUPPORT_UNKNOWN
        }

        public enum PDLs
        {
            PDL_PS,
            PDL_PCL,
            PDL_XL,
            PDL_XPS,
            PDL_ANY
        }

        public PrintingDevice(string ipAddress, SNMPV3Info sNMPV3Info = null, ushort timeout = 30000, String cmtyStr = "public")
        {
            m_sIPAddress = ipAddress;
            m_snmp = SNMPClient.GetSNMPClient(m_sIPAddress, sNMPV3Info, timeout, "public");
        }

        ~PrintingDevice()
        {
            DetailsAvailable = false;
            PSSupport        = false;
            PCLSupport       = false;
            XPSSupport       = false;
            HDDSupport       = false;
            FlashSupport     = false;
            RAMDiskSupport   = false;
            HDDIndexFound    = false;
            SSDIndexFound    = false;
        }

        /// <summary>
        /// Appending the dot makes the prefix match whole arcs only: the prefix plus ".7" matches,
        /// while the bare prefix, or the prefix followed by more digits in its last arc, does not.
        /// </summary>
        public bool IsObrefenDevice(String sSysObjectId)
        {
            // The sysObjectID must lie under the enterprise prefix.
            if (sSysObjectId.StartsWith(SnmpConstants.SNMP_IS_TALRIRA_PRINTER + "."))
            {
                return true;
            }

            return false;
        }

        public bool IsPrinter()
        {
            SimpleOID simpleOID = new SimpleOID { oid = SnmpConstants.SNMP_IS_PRINTER };

            // GetNext replaces simpleOID in place with the next object after the given OID; the
            // table walks below rely on the same behaviour.
            if (m_snmp != null && m_snmp.GetNext(ref simpleOID))
            {
                // GetNext returns the first object after the Printer MIB root; the device counts
                // as a printer only if that object's OID lies under the root.
                if (simpleOID.oid.Contains(SnmpConstants.SNMP_IS_PRINTER))
                {
                    return true;
                }
            }

            return false;
        }

        public enum DiscoveryTypes
        {
            DT_USB,
            DT_Parallel,
            DT_TekDLP,
            DT_SNMPBroadcast,
            DT_SNMPSweep,
            DT_WSD,
            DT_Walkup,
            DT_Cloud,
            DT_Unknown
        }

        // Will possibly not be used
        public bool ConvertHostNameToDNS()
        { 
	        if (m_sDNSName != string.Empty)
	        {
		        String sIP = string.Empty;
                if (ConvertDNSToIPAddress(m_sDNSName, sIP))
                {
		            return true;
                }
	        }

	        return ConvertIPAddressToDNS(m_sIPAddress, m_sDNSName);
        }

        // Will possibly not be used
        public bool ConvertIPAddressToDNS(String sIP, String rDNS)
        {
	        bool success = false;

            // Dns.GetHostEntry does a reverse lookup and throws a SocketException when it fails;
            // nothing here catches it.
            rDNS = Dns.GetHostEntry(sIP).HostName;

	        return success;
        }

        private bool ConvertDNSToIPAddress(String sDNS, String rIP)
        {
	        bool success = false;

	        if (sDNS != string.Empty)
	        {
                // Dns.GetHostAddresses throws when the name cannot be resolved; each returned
                // address is written to the console and only the first is converted to a string.
                IPAddress[] addr = Dns.GetHostAddresses(sDNS);

                foreach (IPAddress x in addr)
                {
                    Console.WriteLine(x.ToString());
                }

                rIP = addr[0].ToString();
	        }

	        return success;
        }

        /// <summary>
        /// Walks the hrDeviceType column, and for each row whose type marks a printer it walks that
        /// row's media path types; any value of 3 or 4 ends the search with true. A non-numeric
        /// value makes Int32.Parse throw a FormatException out of the method.
        /// </summary>
        public bool CanDuplex(String sCommunityNameOverride)
        {
            // PrinterMIBv2's Document Eng Capability Feature a 
	        // 1.3.6.1.2.1.43.10
	        // 66 (DE) * 67 (PE) * 110 (DC) * 1072 (SK) * 1178 (MQ) * 1198 (PC) * 2542 (DM) * 2602 (DL) * 2668 (RC) * 12291 (TB)
            //
            SimpleOID simpleOID = new SimpleOID();
            // Because the walk starts at the column OID itself, the first GetNext returns the
            // column's first row.
            simpleOID.oid = "1.3.6.1.2.1.25.3.2.1.2";

            while (m_snmp != null && m_snmp.GetNext(ref simpleOID))
            {
                // Once GetNext leaves the column the walk is over; this also ends it at once on a
                // table with no rows.
                if (simpleOID.oid.IndexOf("1.3.6.1.2.1.25.3.2.1.2") == -1)
                {
                    break;
                }

                // Checks whether the hrDeviceType entry's value ends in ".5" (hrDevicePrinter).
                if (simpleOID.data.Substring(simpleOID.data.Length - 2, 2) == ".5")
                {
                    // We have a printer
                    String hrOID = simpleOID.oid;
                    // The row index is the text after the last dot: for 1.3.6.1.2.1.25.3.2.1.2.1
                    // it is "1", which gives 1.3.6.1.2.1.43.13.4.1.9.1 as the table to walk next.
                    int m = hrOID.LastIndexOf('.') + 1;
                    //http://stackoverflow.com/questions/151051/get-number-from-string-in-c-sharp

                    hrOID = string.Format("1.3.6.1.2.1.43.13.4.1.9.{0}", hrOID.Substring(m));

                    SimpleOID varSimpleOID = new SimpleOID();
                    varSimpleOID.oid = hrOID;

                    while (m_snmp != null && m_snmp.GetNext(ref varSimpleOID))
                    {
                        if (varSimpleOID.oid.IndexOf(hrOID) == -1)
                        {
                            break;
                        }

                        // prtMediaPathType 3 and 4 are the duplex paths.
                        if (Int32.Parse(varSimpleOID.data) == 3 || Int32.Parse(varSimpleOID.data) == 4)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Each wrapper still sees DetailsAvailable as false, so all three reads run in this order,
        /// and later calls do nothing. Call GetBasicInfo first, since both storage reads test
        /// m_sProduct.
        /// </summary>
        public void GetDetailedPrinterInfo()
        {
            if (!DetailsAvailable)
            {
                GetSupportedPDL();
                GetSupportedStorage();
                GetSupportedIndexStorage();

                DetailsAvailable = true;
            }
        }

        public void GetSupportedPDL()
        {
            if (!DetailsAvailable)
            {
                ReadSupportedPDLs();
            }
        }

        /// <summary>
        /// A product name containing any of the four listed model strings is taken as having a hard
        /// disk without asking the device, so its flash and RAM disk flags stay false. Flags are
        /// only ever set to true here, never cleared.
        /// </summary>
        public void ReadDeviceStorage()
        {
            bool hdd      = false;
            bool ramdisk  = false;
            bool flash    = false;

            if (m_sProduct.Contains("VersaLink C620") || m_sProduct.Contains("VersaLink C625") || m_sProduct.Contains("VersaLink B620") || m_sProduct.Contains("VersaLink B625"))
            {
                HDDSupport = true;
                return;
            }
            
            GetDeviceStorageNative(m_sIPAddress, "", ref hdd, ref flash, ref ramdisk);

            if (hdd)
            {
                HDDSupport = true;
            }

            if (ramdisk)
            { 
                RAMDiskSupport = true;
            }

            if (flash)
            { 
                FlashSupport = true;
            }
        }

        /// <summary>
        /// Walks the storage-type column and compares each row's value to the storage constants,
        /// ignoring case; two different constants both count as a hard disk. The ref flags are only
        /// raised, so callers pass them in as false.
        /// </summary>
        public void GetDeviceStorageNative(String ipAddr, String communityName, ref bool hdd, ref bool flash, ref bool ramdisk)
        {
            // OID_PrintDevNVMemory "1.3.6.1.4.1.253.8.81.1.2.4" // readonly SuppliesStateTC
            // TC: Added 5 (NVRAM), 8 (Ram Disk), 9 (Flash Memory)
            // - hrDeviceType.(index)
            // - 1.3.6.1.2.1.25.3.2.1.2
            // Prior values:
            // DEVICE_HARDDISK "1.3.6.1.2.1.25.2.1.4"
            // DEVICE_NETWORKDISK "1.3.6.1.2.1.25.2.1.5"
            // DEVICE_RAMDISK "1.3.6.1.2.1.25.2.1.8"
            // DEVICE_FLASH "1.3.6.1.2.1.25.2.1.9"

            SimpleOID simpleOID = new SimpleOID();
            simpleOID.oid       = SnmpConstants.SNMP_STORAGE_TYPE;

            while (m_snmp != null && m_snmp.GetNext(ref simpleOID))
            {
                if (simpleOID.oid.IndexOf(SnmpConstants.SNMP_STORAGE_TYPE) == -1)
                {
                    break;
                }

                String data = simpleOID.data;

                if (string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_HARDDISK, StringComparison.OrdinalIgnoreCase) || string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_HD_GREEN, StringComparison.OrdinalIgnoreCase))
                {
                    hdd = true;
                }
                else if (string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_FLASH, StringComparison.OrdinalIgnoreCase))
                {
                    flash = true;
                }
                else if (string.Equals(data, SnmpConstants.SNMP_ID_STORAGE_RAMDISK, StringComparison.OrdinalIgnoreCase))
                {
                    ramdisk = true;
                }
            }
        }

        public void GetSupportedStorage()
        {
            if (!DetailsAvailable)
            {
                ReadDeviceStorage();
            }
        }

        public void GetSupportedIndexStorage()
        {
            if (!DetailsAvailable)
            {
                ReadDeviceIndexStorage();
            }
        }

        /// <summary>
        /// PCL counts as supported when either the PCL or the XL code is found, and the || skips
        /// the XL walk once PCL is found. Each SupportsPDL call walks the device tables again from
        /// the start.
        /// </summary>
        public void ReadSupportedPDLs()
        {
            PSSupport = SupportsPDL(PDLs.PDL_PS);

            // Work-around for PCL limitation

            // PCLm support in Plan B doesn't allow us to unambiguously search
            // for PCL rendering for gRaSP-based devices. They mix PCLm as a MIB
            // entry in the marker supply and PCL5c is a separate entry.
            // PCLm and PCL5c is allowed to be an "-AND" case.
            // ACL antry is still mixed. If one was only working with PDLs and
            // was to receive the list in EXPECTED order fine but otherwise no support.
            // CPA will have to directly address this. This logic is safe for support
            // of PCL-only devices and hybrids.

            if (SupportsPDL(PDLs.PDL_PCL) || SupportsPDL(PDLs.PDL_XL))
            {
                PCLSupport = true;
            }
            else
            {
                PCLSupport = false;
            }
        }

        /// <summary>
        /// Uses the same printer search as CanDuplex, but compares each printer row's
        /// 1.3.6.1.2.1.43.15.1.1.2 entries against one code chosen by ePDL: 6 for PDL_PS, 47 for
        /// PDL_XL and 3 for PDL_PCL. PDL_XPS and PDL_ANY have no case, so they walk the tables and
        /// return false.
        /// </summary>
        public bool SupportsPDL(PDLs ePDL)
        {
            //PrinterMIBv2's Document Eng Capability Feature a 
            // 1.3.6.1.2.1.43.10
            // 66(DE) * 67(PE) * 110(DC) * 1072(SK) * 1178(MQ) * 1198(PC) * 2542(DM) * 2602(DL) * 2668(RC) * 12291(TB)

            String OID = "1.3.6.1.2.1.25.3.2.1.2";

            SimpleOID simpleOID = new SimpleOID { oid = OID };

            while (m_snmp != null && m_snmp.GetNext(ref simpleOID))
            {
                if (simpleOID.oid.IndexOf("1.3.6.1.2.1.25.3.2.1.2") == -1)
                {
                    break;
                }

                // A value shorter than two characters makes Substring throw an
                // ArgumentOutOfRangeException.
                if (simpleOID.data.Substring(simpleOID.data.Length - 2, 2) == ".5")
                {
                    // We have a printer
                    String hrOID = simpleOID.oid;
                    int    m     = hrOID.LastIndexOf('.') + 1;

                    // http://stackoverflow.com/questions/151051/get-number-from-string-in-c-sharp
                    hrOID = string.Format("1.3.6.1.2.1.43.15.1.1.2.{0}", hrOID.Substring(m));

                    SimpleOID oidSimpleOID = new SimpleOID { oid = hrOID };

                    while (m_snmp != null && m_snmp.GetNext(ref oidSimpleOID))
                    {
                        if (oidSimpleOID.oid.IndexOf(hrOID) == -1)
                        {
                            break;
                        }

                        // The first matching entry returns true at once; an entry that does not
                        // match lets the walk go on to the next one.
                        switch (ePDL)
                        {
                            case (PDLs.PDL_PS):
                            {
                                if (Int32.Parse(oidSimpleOID.data) == 6)
                                {
                                    return true;
                                }
                            }
                            break;

                            case (PDLs.PDL_XL):
                            {
                                if (Int32.Parse(oidSimpleOID.data) == 47)
                                {
                                    return true;
                                }
                            }
                            break;

                            case (PDLs.PDL_PCL):
                            {
                                if (Int32.Parse(oidSimpleOID.data) == 3)
                                {
                                    return true;
                                }
                            }
                            break;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Passes the stored product name, so the choice of HDD OID depends on GetBasicInfo having
        /// run.
        /// </summary>
        public void ReadDeviceIndexStorage()
        {
            bool Hdd = false;
            bool SSD = false;

            GetDeviceStorageIndexNative(m_sIPAddress, m_sProduct, "", ref Hdd, ref SSD);

            if (Hdd)
            {
                HDDIndexFound = true;
            }

            if (SSD)
            {
                SSDIndexFound = true;
            }
        }

        /// <summary>
        /// Reads two single values instead of walking tables. For the four listed full product
        /// names the HDD value comes from a different OID; the names are compared ignoring case but
        /// must match exactly, unlike the substring test in ReadDeviceStorage. Hdd is raised when
        /// the value parses to either HDD constant and SSD when it parses to the SSD constant; a
        /// null or non-numeric answer leaves the flags alone.
        /// </summary>
        public void GetDeviceStorageIndexNative(string ipAddr, String sProduct, string communityName, ref bool Hdd, ref bool SSD)
        {
            string hddIndex_OID   = SnmpConstants.SNMP_HR_DEVICE_INDEX_HDD_OID;
            string ssdIndex_OID   = SnmpConstants.SNMP_HR_DEVICE_INDEX_SSD_OID;

            string hddIndex_Val   = string.Empty;
            string ssdIndex_Val   = string.Empty;

            if (string.Equals(sProduct, "Obrefen VersaLink C620 Printer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sProduct, "Obrefen VersaLink C625 Printer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sProduct, "Obrefen VersaLink B620 Printer", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sProduct, "Obrefen VersaLink B625 Printer", StringComparison.OrdinalIgnoreCase))
            {
                hddIndex_OID = SnmpConstants.XCM_OPT_HARD_DRIVE_INDEX_HDD_OID;
            }

            if (m_snmp != null)
            {
                hddIndex_Val = m_snmp.Get(hddIndex_OID);

                if (hddIndex_Val != null)
                {
                    int type = 0;

                    if (int.TryParse(hddIndex_Val, out type))
                    {
                        if (type == SnmpConstants.SNMP_HR_DEVICE_INDEX_HDD || type == SnmpConstants.INDEX_OPT_HARD_DRIVE_ENABLED)
                        {
                            Hdd = true;
                        }
                    }
                }
            }

            if (m_snmp != null)
            {
                ssdIndex_Val = m_snmp.Get(ssdIndex_OID);

                if (ssdIndex_Val != null)
                {
                    int type = 0;

                    if (int.TryParse(ssdIndex_Val, out type))
                    {
                        if (type == SnmpConstants.SNMP_HR_DEVICE_INDEX_SSD)
                        {
                            SSD = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a null client or an empty sysObjectID, then asks for sysName.0 and
        /// hrDeviceDescr.1 in one request. It takes the first answer as the name and the second as
        /// the product, and a later call overwrites both.
        /// </summary>
        public bool GetBasicInfo()
        {
            if (m_snmp == null)
            {
                return false;
            }

            m_sSysObjId = m_snmp.Get(SnmpConstants.SNMP_PING_OID);

            if (m_sSysObjId == string.Empty)
            {
                return false;
            }

            List<String> oids = new List<string>();
            oids.Add("1.3.6.1.2.1.1.5.0");
            oids.Add("1.3.6.1.2.1.25.3.2.1.3.1");

            List<String> output = m_snmp.GetList(oids);

            // Both the name and the product are asked for, a missing one coming back empty; no
            // answer means the device is not reported.
            if (output == null
                || output.Count < 2)
            {
                return false;
            }

            m_sName = output[0];
            m_sProduct = output[1];

            return true;
        }

        public String GetSysObjId()
        {
            return m_sSysObjId;
        }

        /// <summary>
        /// Uses the sysObjectID stored by GetBasicInfo; before that call it is empty and the result
        /// is false.
        /// </summary>
        public bool GetIsObrefenDevice()
        {
            return IsObrefenDevice(m_sSysObjId);
        }

        public String GetIPAddress()
        {
            return m_sIPAddress;
        }

        public String GetName()
        {
            return m_sName;
        }

        public String GetProduct()
        {
            return m_sProduct;
        }

        /// <summary>
        /// These flags stay false until GetDetailedPrinterInfo or the matching Read method has run.
        /// </summary>
        public bool GetPSSupport()
        {
            return PSSupport;
        }

        public bool GetPCLSupport()
        {
            return PCLSupport;
        }

        public bool GetXPSSupport()
        {
            return XPSSupport;
        }

        public bool GetRAMDiskSupport()
        {
            return RAMDiskSupport;
        }

        public bool GetHDDSupport()
        {
            return HDDSupport;
        }

        public bool GetFlashSupport()
        {
            return FlashSupport;
        }

        public bool GetHDDIndexFound()
        {
            return HDDIndexFound;
        }

        public bool GetSSDIndexFound()
        {
            return SSDIndexFound;
        }

        public bool IsPrinterDetailsAvailable()
        {
            return DetailsAvailable;
        }
    }
}
