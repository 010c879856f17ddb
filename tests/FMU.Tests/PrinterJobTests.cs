/*
 * Exercises FMURoot against the printers at the fixed addresses in Printers. It covers broadcast
 * and subnet discovery, stopping a search, adding printers by address with and without SNMPv3
 * credentials, the saved printer list, and how that list persists across processes. Discover wires
 * up both discovery events before starting a search and returns what was reported. Tests that
 * write registry values or the saved-list file clean up or rewrite them, because every test's
 * Initialize reads that shared state.
 */
using FMUController;
using FMUDataModel;
using FMUSnmpUtil;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace FMU.Tests
{
    public class PrinterJobTests
    {
        /// <summary>
        /// Registry.SetValue needs the full path with its hive. OpenSubKey on Registry.CurrentUser
        /// takes the same path without the hive.
        /// </summary>
        private const string rkRoot = @"HKEY_CURRENT_USER\Software\Obrefen\Obrefen Font Management Utility";

        /// <summary>
        /// Runs a search and gives the printers it reported, once it has completed.
        /// </summary>
        private static PrinterData[] Discover(FMURoot root, Action start)
        {
            // A thread-safe queue and event collect the reports whatever thread raises the events.
            var found = new ConcurrentQueue<PrinterData>();
            var complete = new ManualResetEventSlim();
            // The event argument is the PrinterData itself.
            root.DiscoveredDevice += (s, e) => found.Enqueue((PrinterData)e);
            root.PrinterDiscoveryComplete += (s, e) => complete.Set();
            // Both handlers are attached before start, so no report or completion can be missed.
            start();
            // Wait returns false after 120 seconds, so a search that never completes fails the
            // test instead of hanging it.
            Assert.True(complete.Wait(TimeSpan.FromSeconds(120)));
            return found.ToArray();
        }

        [Fact]
        public void BroadcastDiscoveryReportsEachPrinterOnceThenCompletes()
        {
            FMURoot root = Printers.Root();

            // false is the setting Initialize gives; the broadcast search runs all the same.
            PrinterData[] found = Discover(root, () => root.DiscoverDevice(false));

            // Comparing the sorted sequence with exactly two addresses also catches a printer
            // reported twice. Without v3 credentials the v3-only printer is not among them.
            Assert.Equal(new[] { Printers.Full, Printers.LowEnd }, found.Select(p => p.IPAddress).OrderBy(ip => ip));
            PrinterData full = found.Single(p => p.IPAddress == Printers.Full);
            Assert.Equal("Obrefen C7020", full.ModelName);
            Assert.True(full.PSSupport && full.PCLSupport && full.HDDSupport);
            Assert.Equal(2, full.nConnectivity);
            Assert.Equal(1, full.lPort9100);
            // The list kept by FMURoot holds the same two printers as the events reported.
            Assert.Equal(2, root.GetDiscoveredPrinterList().Count);
        }

        [Fact]
        public void BroadcastDiscoveryWithV3CredentialsFindsTheV3Printer()
        {
            FMURoot root = Printers.Root();
            // The credentials must be set before the search starts for the v3-only printer to
            // answer.
            root.UpdateSNMPV3Info(Printers.FmuUser());

            PrinterData[] found = Discover(root, () => root.DiscoverDevice(true));

            Assert.Equal(new[] { Printers.Full, Printers.LowEnd, Printers.V3Only }, found.Select(p => p.IPAddress).OrderBy(ip => ip));
            Assert.Equal("Obrefen VersaLink C620 Printer", found.Single(p => p.IPAddress == Printers.V3Only).ModelName);
        }

        [Fact]
        public void SubnetSearchProbesEachAddress()
        {
            FMURoot root = Printers.Root();

            PrinterData[] found = Discover(root, () => root.DiscoverDevice("255.255.255.240", "10.77.0.1"));

            Assert.Equal(new[] { Printers.Full, Printers.LowEnd }, found.Select(p => p.IPAddress).OrderBy(ip => ip));

            // The same search from a DiscoveryUtility made without settings.
            DiscoveryUtility plain = new DiscoveryUtility();
            var complete = new ManualResetEventSlim();
            // The first handler ignores each report, and the second signals completion.
            plain.EventHandleMethods((s, e) => { }, (s, e) => complete.Set());
            plain.DiscoverPrinters("255.255.255.240", "10.77.0.1");
            Assert.True(complete.Wait(TimeSpan.FromSeconds(120)));
            Assert.NotNull(plain.GetDiscoveredPrinterList().GetPrinterData(Printers.Full));
        }

        [Fact]
        public void StopEndsTheSubnetSearch()
        {
            FMURoot root = Printers.Root();
            var complete = new ManualResetEventSlim();
            root.PrinterDiscoveryComplete += (s, e) => complete.Set();
            root.DiscoverDevice("255.255.255.240", "10.77.0.1");
            // The one-second pause lets the search get under way before it is stopped.
            Thread.Sleep(1000);

            Stopwatch stop = Stopwatch.StartNew();
            root.StopDeviceDiscovery();

            Assert.True(stop.Elapsed < TimeSpan.FromSeconds(10));
            // After a stop, no completion event may arrive within the next 13 seconds.
            Assert.False(complete.Wait(TimeSpan.FromSeconds(13)));
        }

        [Fact]
        public void AddPrinterByAddressFillsItOrFailsPromptly()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = null;

            Assert.True(root.AddPrinter(Printers.LowEnd, ref printer));
            Assert.Equal("Obrefen B410", printer.ModelName);
            Assert.True(printer.isLowEndDevice());
            Assert.True(printer.FlashSupport);
            Assert.Equal(2, printer.nConnectivity);

            Stopwatch watch = Stopwatch.StartNew();
            PrinterData none = null;
            Assert.False(root.AddPrinter("10.77.0.9", ref none));
            Assert.Null(none);
            // No answer within the 30 s SNMP timeout PrintingDevice uses.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(40), "took " + watch.Elapsed);
        }

        [Fact]
        public void V3CredentialsFromUpdateOrFromTheRegistryReachTheV3Printer()
        {
            FMURoot root = Printers.Root();
            SNMPV3Info info = Printers.FmuUser();
            root.UpdateSNMPV3Info(info);
            PrinterData printer = null;
            // This printer answers only because UpdateSNMPV3Info supplied its credentials first.
            Assert.True(root.AddPrinter(Printers.V3Only, ref printer));
            Assert.Equal("Obrefen VersaLink C620 Printer", printer.ModelName);
            Assert.True(printer.HDDSupport && printer.PSSupport);
            Assert.Equal(0, printer.lPort9100);
            // FMURoot keeps the very object it was given, not a copy.
            Assert.Same(info, root.GetSNMPV3Info());

            EncryptionUtility encryption = new EncryptionUtility();
            // These are the values a new FMURoot reads its credentials from. The passwords are
            // stored as AES-encrypted binary values.
            Registry.SetValue(rkRoot, "AuthenticationEncryption", "MD5 / DES");
            Registry.SetValue(rkRoot, "UserName", "fmuuser");
            Registry.SetValue(rkRoot, "AuthenticationPassword", encryption.AES_Encryption("fmuauthpass"), RegistryValueKind.Binary);
            Registry.SetValue(rkRoot, "PrivacyPassword", encryption.AES_Encryption("fmuprivpass"), RegistryValueKind.Binary);
            try
            {
                FMURoot stored = Printers.Root();
                // Initialize must rebuild credentials equal to those passed to UpdateSNMPV3Info.
                Assert.True(stored.GetSNMPV3Info().Equal(info));
                PrinterData viaRegistry = null;
                Assert.True(stored.AddPrinter(Printers.V3Only, ref viaRegistry));
            }
            finally
            {
                // Removes the stored user and passwords so later tests start without stored v3
                // credentials.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obrefen\Obrefen Font Management Utility", true))
                {
                    key.DeleteValue("UserName");
                    key.DeleteValue("AuthenticationPassword");
                    key.DeleteValue("PrivacyPassword");
                }
            }
        }

        [Fact]
        public void SavedListRefusesDuplicatesAndRemovesByIndex()
        {
            FMURoot root = Printers.Root();
            // An earlier test or process may have left this printer saved. It is removed first so
            // the count below starts from a known state.
            int saved = root.GetPrinterList().FindIndex(p => p.IPAddress == Printers.Full);
            if (saved >= 0)
            {
                root.RemovePrinter(saved, Printers.Full);
            }
            PrinterData printer = null;
            Assert.True(root.AddPrinter(Printers.Full, ref printer));
            // A printer looked up by address but not yet saved reports Click.
            Assert.Equal(PrinterData.UserSavedState.Click, printer.SavedState);
            int before = root.GetPrinterList().Count;

            Assert.True(root.AddPrinter(printer));
            PrinterData again = null;
            // The second lookup reports Saved, and saving it again is refused. The list grows by
            // exactly one entry.
            root.AddPrinter(Printers.Full, ref again);
            Assert.Equal(PrinterData.UserSavedState.Saved, again.SavedState);
            Assert.False(root.AddPrinter(again));
            Assert.Equal(before + 1, root.GetPrinterList().Count);

            int index = root.GetPrinterList().FindIndex(p => p.IPAddress == Printers.Full);
            // RemovePrinter takes both the list index and the address.
            root.RemovePrinter(index, Printers.Full);
            Assert.Null(root.GetPrinterList().GetPrinterData(Printers.Full));
        }

        [Fact]
        public void SavedListOutlivesTheProcessWithoutPrintersThatNoLongerAnswer()
        {
            string example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FmuExample.exe");
            Process run = Process.Start(new ProcessStartInfo("mono", "\"" + example + "\" " + Printers.Full)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // All output is read before WaitForExit, so a full redirected output buffer cannot
            // block the child process.
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Model: Obrefen C7020", output);
            Assert.Contains("Courier (PS, Permanent, RAM)", output);

            // The file written by the child process is read back, which shows the saved list
            // outlived that process.
            PersistentStore<PrinterListData> store = new PersistentStore<PrinterListData> { FileName = "PersistentPrinters.dat" };
            PrinterListData saved = store.Read();
            Assert.NotNull(saved.GetPrinterData(Printers.Full));
            PrinterData gone = new PrinterData { IPAddress = "10.77.0.9", ModelName = "gone" };
            // A new PrinterData's MimicPath lies under the directory of the data model assembly.
            Assert.StartsWith(Path.GetDirectoryName(typeof(PrinterData).Assembly.Location), gone.MimicPath);
            saved.Add(gone);
            // A printer at an address that does not answer is added to the stored list on purpose.
            store.Write(saved);

            FMURoot root = Printers.Root();

            Assert.NotNull(root.GetPrinterList().GetPrinterData(Printers.Full));
            // Initialize loads the stored list but drops the printer that no longer answers.
            Assert.Null(root.GetPrinterList().GetPrinterData("10.77.0.9"));
            // Later tests start without the printer that no longer answers.
            store.Write(root.GetPrinterList());
        }
    }
}
