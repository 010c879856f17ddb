using System;
using System.Linq;

namespace FMUSnmpUtil
{
    public class SNMPClient
    {
        /// <summary>
        /// Checks whether the device answers an SNMP v2 request.
        /// </summary>
        /// <param name="ipAddr">IP Address of device.</param>
        /// <returns>True if the device answers, false otherwise.</returns>
        public static bool SNMPPingWorks(string ipAddr, ushort timeout = 30000, String cmtyStr = "public")
        {
            // Probes with the community string the caller uses.
            SNMPV2Client snmpV2Client = new SNMPV2Client(ipAddr, timeout, cmtyStr);

            String sSysObjID = snmpV2Client.Get(SnmpConstants.SNMP_PING_OID);

            // Only an empty string counts as no answer; a null result would pass this check and
            // return true.
            if (sSysObjID == string.Empty)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets SNMP v2 or v3 client for given IP Address.
        /// </summary>
        /// <param name="ipAddr">IP Address of device.</param>
        /// <param name="snmpV3Info">SNMP V3 Details.</param>
        /// <returns></returns>
        public static ISNMPClient GetSNMPClient(String ipAddr, SNMPV3Info snmpV3Info, ushort timeout = 30000, String cmtyStr = "public")
        {
            ISNMPClient snmpclient = null;

            // Check if SNMP V2 Ping works.
            if (SNMPPingWorks(ipAddr, timeout, cmtyStr))
            {
                snmpclient = new SNMPV2Client(ipAddr, timeout, cmtyStr);
            }
            else
            {
                // If not, we look for SNMP V3.
                if (snmpV3Info != null)
                {
                    if (snmpV3Info.CheckForAllRequiredDetailsAvailable())
                    {
                        SNMPV3client snmpV3Client = new SNMPV3client(ipAddr, snmpV3Info, timeout);

                        String sSysObjID = snmpV3Client.Get(SnmpConstants.SNMP_PING_OID);

                        // A reply containing a dot is taken as a valid OID; if Get returns null,
                        // Contains throws.
                        if (sSysObjID.Contains('.'))
                        {
                            snmpclient = snmpV3Client;
                        }
                    }
                }
            }

            // Null means neither protocol answered, or the V3 details were incomplete.
            return snmpclient;
        }
    }
}
