namespace FMUSnmpUtil
{
    using System;
    using System.Net;

    /// <summary>
    /// Class provides helper functions.
    /// </summary>
    internal class Helper
    {
        /// <summary>
        /// Gets the dotted IP address notation as unsigned int.
        /// 255.255.255.255 = 4294967295.
        /// </summary>
        /// <param name="ipAddress">The IP address.</param>
        /// <returns>Returns the UINT32 notation of the IP address.</returns>
        private static UInt32 GetIPAddressAsUInt(string ipAddress)
        {
            if (String.IsNullOrEmpty(ipAddress))
            {
                return 0;
            }

            IPAddress ip;
            if (IPAddress.TryParse(ipAddress, out ip))
            {
                byte[] bytes = ip.GetAddressBytes();
                Array.Reverse(bytes);
                return BitConverter.ToUInt32(bytes, 0);
            }

            return 0;
        }

        /// <summary>
        /// Gets the dotted IP address notation from unsigned int.
        /// 4294967295 = 255.255.255.255.
        /// </summary>
        /// <param name="ipUInt">IP Address</param>
        /// <returns>Converts UINT32 IP to dotted notation</returns>
        public string GetIPAddressAsString(UInt32 ipUInt)
        {
            return GetIPAddress(ipUInt).ToString();
        }

        /// <summary>
        /// Get System.Net.IPAddress based on IPv4 UInt32.
        /// </summary>
        /// <remarks>https://stackoverflow.com/a/5303670.</remarks>
        /// <param name="ipUInt">IPv4 Address as unsigned int.</param>
        /// <returns>System.Net.IPAddress.</returns>
        public IPAddress GetIPAddress(UInt32 ipUInt)
        {
            // https://stackoverflow.com/a/5303670.
            byte[] bytes = BitConverter.GetBytes(ipUInt);
            // Reverses back to network order so the IPAddress constructor gets the first octet
            // first; this is the inverse of GetIPAddressAsUInt.
            Array.Reverse(bytes);
            return new IPAddress(bytes);
        }

        public UInt32[] GetIpAddressRange(String ipv4, String mask, bool filterUsable)
        {
            return GetIpAddressAsUintRange(ipv4, mask, filterUsable);
        }

        /// <summary>
        /// Gets the start and end addresses for an IP address pool. Addresses are represented as unsigned ints.
        /// </summary>
        /// <param name="ipv4">IP Address dotted string.</param>
        /// <param name="mask">IP Mask, can be four octets, or integer between 0 and 32.</param>
        /// <param name="filterUsable">Filter's out .0 and .255 addresse which are usually useless.</param>
        /// <returns>Returns an two element array with start and end addresses for subnet.</returns>
        public UInt32[] GetIpAddressAsUintRange(String ipv4, String mask, bool filterUsable)
        {
            uint netmask;
            // A mask containing a dot is taken as four octets, anything else as a prefix length
            // parsed with Convert.ToInt32.
            if (mask.Contains("."))
            {
                netmask = GetIPAddressAsUInt(mask);
            }
            else
            {
                // The low 32 bits of 0xFFFFFFFF00000000 shifted by the prefix: prefix 24 gives
                // 0xFFFFFF00, prefix 32 gives 0xFFFFFFFF and prefix 0 gives 0.
                netmask = (uint)(0xFFFFFFFF00000000UL >> Convert.ToInt32(mask));
            }

            uint network = GetIPAddressAsUInt(ipv4) & netmask;
            uint broadcast = network | UInt32.MaxValue & ~netmask;

            // Trims the network and broadcast addresses, so /24 scans .1 through .254. Increment
            // and decrement wrap if the range is a single address.
            if (filterUsable)
            {
                network = network + 1;
                broadcast = broadcast - 1;
            }

            // Element 0 is the first address to scan and element 1 the last, both inclusive.
            return new UInt32[]
            {
                network, broadcast
            };
        }
    }
}
