namespace FMUSnmpUtil
{
    /// <summary>
    /// Contains user provided SNMP V3 Details.
    /// </summary>
    public class SNMPV3Info
    {
        public string UserName { get; set; }

        public string AuthPassword { get; set; }

        public string PrivacyPassword { get; set; }

        private string _authAndEncryption;

        /// <summary>
        /// Saves authentication/encryption to cache.
        /// </summary>
        /// <remarks>Example: MD5/AES256.</remarks>
        public void SetAuthenticationAndEncryption(string authAndEncryption)
        {
            // Null or whitespace input keeps the previous values and defaults unchanged.
            if (!string.IsNullOrWhiteSpace(authAndEncryption))
            {
                _authAndEncryption = authAndEncryption;
                string[] pair = authAndEncryption.Split('/');

                // Input that does not split into exactly two parts, such as "MD5" alone, still
                // updates AuthenticationWithEncryption but leaves Authentication and Encryption at
                // their previous values.
                if (pair.Length == 2)
                {
                    authentication = pair[0].Trim();
                    encryption     = pair[1].Trim();
                }
            }
        }

        public string AuthenticationWithEncryption => _authAndEncryption;

        public string Authentication => authentication;

        public string Encryption => encryption;

        public string SecurityLevel => securitylevel;

        /// <summary>
        /// Defaults apply until SetAuthenticationAndEncryption gets a two-part value; the security
        /// level is never changed in the shown code.
        /// </summary>
        private string securitylevel = "authPriv";

        private string authentication = "MD5";

        private string encryption = "DES";


        /// <summary>
        /// Tells if SNMP V3 info available.
        /// </summary>
        /// <returns>True if available, false otherwise.</returns>
        public bool CheckForAllRequiredDetailsAvailable()
        {
            // A null or empty value counts as missing.
            if (string.IsNullOrEmpty(Authentication)
                || string.IsNullOrEmpty(Encryption)
                || string.IsNullOrEmpty(UserName)
                || string.IsNullOrEmpty(AuthPassword)
                || string.IsNullOrEmpty(PrivacyPassword))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares all members.
        /// </summary>
        /// <param name="obj">Object to be compared.</param>
        /// <returns>Returns true if equal.</returns>
        public bool Equal(SNMPV3Info obj)
        {
            // Member-wise string comparison; SecurityLevel is not compared. Throws if obj is null.
            if (obj.AuthenticationWithEncryption != AuthenticationWithEncryption
                || obj.Authentication != Authentication
                || obj.Encryption != Encryption
                || obj.UserName != UserName
                || obj.AuthPassword != AuthPassword
                || obj.PrivacyPassword != PrivacyPassword)
            {
                return false;
            }

            return true;
        }
    }
}
