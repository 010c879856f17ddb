using FMUController;
using FMUDataModel;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FMU.Tests
{
    /// <summary>
    /// The stand-in printers of stubs/with-printers, and what each has received.
    /// </summary>
    public static class Printers
    {
        public const string Full = "10.77.0.11";
        public const string LowEnd = "10.77.0.12";
        public const string V3Only = "10.77.0.13";

        public static string State(string ip) => Path.Combine(Environment.GetEnvironmentVariable("FMU_PRINTERS"), ip);

        public static string[] Jobs(string ip) =>
            Directory.GetFiles(Path.Combine(State(ip), "spool")).OrderBy(f => f, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// The jobs that arrive after those seen now, once the printer has kept them.
        /// </summary>
        public static string[] JobsAfter(string ip, int seen, int expected = 1)
        {
            for (int i = 0; i < 50 && Jobs(ip).Length < seen + expected; i++) Thread.Sleep(100);
            Thread.Sleep(200);
            return Jobs(ip).Skip(seen).Select(f => File.ReadAllText(f, System.Text.Encoding.GetEncoding("iso-8859-1"))).ToArray();
        }

        /// <summary>
        /// The SNMPv3 user of 10.77.0.13 (MD5 / DES, authPriv).
        /// </summary>
        public static FMUSnmpUtil.SNMPV3Info FmuUser(string authPassword = "fmuauthpass")
        {
            var info = new FMUSnmpUtil.SNMPV3Info { UserName = "fmuuser", AuthPassword = authPassword, PrivacyPassword = "fmuprivpass" };
            info.SetAuthenticationAndEncryption("MD5 / DES");
            return info;
        }

        public static FMURoot Root()
        {
            FMURoot root = new FMURoot();
            Assert.True(root.Initialize());
            return root;
        }

        /// <summary>
        /// Adds the printer at that address to the saved list.
        /// </summary>
        public static PrinterData Saved(FMURoot root, string ip)
        {
            PrinterData printer = null;
            Assert.True(root.AddPrinter(ip, ref printer));
            root.AddPrinter(printer);
            return root.GetPrinterList().GetPrinterData(ip);
        }
    }
}
