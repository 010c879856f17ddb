using System;

namespace FMUSnmpUtil
{

    public struct FONT_DATA_LIST
    {
        public int NumberOfFonts;
        public Font_data[] List;
    }

    public struct Font_data
    {
        public string Font_Name;
        public string CopyRight;
        public int FontID;
        public int Index;
        public int StorageType;
        public int PDLType;
        public int FontType;
        public int PersistenceStatus;
    }


    /// <summary>
    /// Storage Type Enums Deifitnions
    /// </summary>
    /// <param name="SNMP_STORAGE_TYPE"> OID to fetch the storage type value of the Font Resource </param>
    /// <param name="STORAGE_OTHER"> This type of Resource Storage is not mentioned in PWG 5110.2 </param>
    /// <param name="STORAGE_RAM"> Means that the resource is stored in RAM memory </param>
    /// <param name="STORAGE_HARD_DISK"> Means that the resource is stored in Hard Disk </param>
    /// <param name="STORAGE_ROM"> Means that the resource is stored in ROM memory </param>
    /// <param name="STORAGE_FLASH"> Means that the resource is stored in FLASH storage </param>
    /// <param name="STORAGE_VIRTUAL"> Means that the resource is not in memory and that is created on request </param>
    /// <param name="STORAGE_Unknown"> Means that the retrieval of the storage enum failed </param>
    enum STORAGEType
    {
        /// <summary>
        /// Unknown holds 7, outside the 0 to 5 range of real storage kinds, so it cannot clash with
        /// a value read from the printer.
        /// </summary>
        STOR_Unknown = 7,
        STOR_OTHER = 0,
        STOR_RAM = 1,
        STOR_HARD_DISK = 2,
        STOR_ROM = 3,
        STOR_FLASH = 4,
        STOR_VIRTUAL = 5
    }
    /// <summary>
    /// PDL Type Enumurator definitions for FONT
    /// </summary>
    /// <param name="PDL_TYPE_PS_FORM"> Means that Type of Resource Description Language or Font type Generic Form Ps file </param>
    /// <param name="PDL_TYPE_Postscript"> Means that Type of Resource Description Language or Font type is Shptool type </param>
    /// <param name="PDL_TYPE_PCL"> Means that Type of Resource Description Language or Font type is tiff type rasterized font</param>
    /// <param name="PDL_TYPE_PCL_MACRO"> Means that Type of Resource Description Language or Font type is PCL Strokes</param>
    /// <param name="PDL_Unknown"> Means that the Type of Resource Description Language or Font type retrieval failed </param>
    enum PDLType
    {
        /// <summary>
        /// Unknown values sit at -2, outside the range any PDL or persistence code can take, to
        /// mark a failed read.
        /// </summary>
        PDL_Unknown = -2,
        PDL_Postscript = 6,
        PDL_PCL = 3,
        PDL_PCL_MACRO = 103,
        PDL_PS_FORM = 106
    }
    /// <summary>
    /// Persistence Type Enumurator definitions for FONT
    /// </summary>
    /// <param name="PERS_PERMANENT"> Means that the Font is permanant on the Deivce </param>
    /// <param name="PERS_DOWNLOADED"> Means that the Font was downloaded and is not permanant </param>
    /// <param name="PERS_INRAM"> Means that the Font is part of Ram Memory </param>
    /// <param name="PERS_Unknown"> Means that the retrieval of the persistence type enum failed </param>
    enum PERSISTENCEType
    {
        /// <summary>
        /// A downloaded font holds a lower code than a permanent one, and a font in RAM lower
        /// still; compare them by name, not by order.
        /// </summary>
        PERS_Unknown = -2,
        PERS_PERMANENT = 5,
        PERS_DOWNLOADED = 4,
        PERS_INRAM = 3
    }
    /// <summary>
    /// OID (1.3.6.1.2.1.25.2.3.1.2) Enumurator definitions for Storage Type
    /// These Constants are based on Section 6.3 _print3.PDF File 
    /// These Constants are for Common Resource Types Used
    /// </summary>
    static class SnmpConstants
    {
        /// <summary>
        /// This is sysObjectID; reading it checks that an agent answers at all.
        /// </summary>
        public const string SNMP_PING_OID = "1.3.6.1.2.1.1.2.0";
        /// <summary>
        /// Prefix of the Printer MIB; an agent that answers under this subtree is taken as a
        /// printer.
        /// </summary>
        public const string SNMP_IS_PRINTER = "1.3.6.1.2.1.43";        
        public const string SNMP_IS_TALRIRA_PRINTER = "1.3.6.1.4.1.253";
        //General OIDS
        public const string SNMP_STORAGE_TYPE = "1.3.6.1.2.1.25.2.3.1.2";

        //Fonts PDL Format OPTION DEVICE TYPES
        //PS_FORM
        //Device Type
        public const string SNMP_ID_STORAGE_HARDDISK = "1.3.6.1.2.1.25.2.1.4";
        //Virtual
        public const string SNMP_ID_STORAGE_VIRTUAL = "1.3.6.1.2.1.25.2.1.3";
        //In Ram
        public const string SNMP_ID_STORAGE_RAM = "1.3.6.1.2.1.25.2.1.2";
        //Device Type
        public const string SNMP_ID_STORAGE_OTHER = "1.3.6.1.2.1.25.2.1.1";
        //Device Type
        public const string SNMP_ID_STORAGE_FLASH = "1.3.6.1.2.1.25.2.1.9";
        //Supported by both the vendor MIB and the standard
        public const string SNMP_ID_STORAGE_RAMDISK = "1.3.6.1.2.1.25.2.1.8";
        //Vendor specific
        public const string SNMP_ID_STORAGE_HD_GREEN = "1.3.6.1.2.1.25.2.1.5";

        /// <summary>
        /// These end in the hrDevice index that each matching constant below also holds (11 and
        /// 45), and the two must be changed together.
        /// </summary>
        public const string SNMP_HR_DEVICE_INDEX_HDD_OID = "1.3.6.1.2.1.25.3.2.1.1.11";

        public const string SNMP_HR_DEVICE_INDEX_SSD_OID = "1.3.6.1.2.1.25.3.2.1.1.45";

        public const string XCM_OPT_HARD_DRIVE_INDEX_HDD_OID = "1.3.6.1.4.1.253.8.55.6.9";

        public const int SNMP_HR_DEVICE_INDEX_HDD = 11;

        public const int SNMP_HR_DEVICE_INDEX_SSD = 45;

        /// <summary>
        /// Codes for the optional hard drive state read from XCM_OPT_HARD_DRIVE_INDEX_HDD_OID.
        /// </summary>
        public const int INDEX_OPT_HARD_DRIVE_ENABLED = 3;

        public const int INDEX_OPT_HARD_DRIVE_DISABLED = 4;
        public const int INDEX_OPT_HARD_DRIVE_NOT_SUPPORT = 5;

        public const int INDEX_OPT_HARD_DRIVE_OTHER = 1;

        /// <summary>
        /// Resource type codes that pick fonts or forms within the generic resource table.
        /// </summary>
        public const int FONT = 3;

        public const int FORM = 5;

        /// <summary>
        /// Upper bound on the length of an OID string built from these roots plus their indices.
        /// </summary>
        public const int SNMP_OID_MAX_LENGTH = 80;

        // for Generic Resource OID Starting point
        public const string SNMP_GENERIC_RESOURCE_ROOT = "1.3.6.1.4.1.253.8.57.3.1.1";

        // for Vail Indexed OID Starting Point
        public const string SNMP_GENINDEXED_STRING_ROOT = "1.3.6.1.4.1.253.8.51.5.1.1.4";

    }
}
