/*
 * Drives FMURoot's barcode operations against the full printer and checks what reaches it. Each
 * step first counts the jobs the printer has kept, then compares the jobs that follow with the
 * files in the Scripts folder. Scripts are read as ISO-8859-1, so each byte becomes one character,
 * the same as the jobs read back. The tests also cover three more checks: refusal for a profile
 * with neither disk nor flash, the on/off setting read from FMUConfig.ini, and the reported
 * version.
 */
using FMUController;
using FMUDataModel;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace FMU.Tests
{
    public class BarcodeTests
    {
        private static string Script(string name) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Scripts", name), System.Text.Encoding.GetEncoding("iso-8859-1"));

        [Fact]
        public void InstallTestPrintAndDeleteSendTheirJobsAndKeepTheStatus()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = Printers.Saved(root, Printers.Full);
            int seen = Printers.Jobs(Printers.Full).Length;
            // Delete runs first, with its result unchecked, so the test starts from a printer
            // without the barcode package whatever an earlier run left.
            root.DoBarCodeOperation(printer, EnumCollection.BarcodeOperation.DELETE);
            Assert.False(root.GetBarCodeInstalledStatus(printer));

            // The delete job is kept before the next ones are counted.
            seen += Printers.JobsAfter(Printers.Full, seen).Length;
            // With nothing installed the test print fails; install with the extra true argument
            // must then send the install script followed by the test page, in that order.
            Assert.False(root.DoBarCodeOperation(printer, EnumCollection.BarcodeOperation.TEST_PRINT));
            Assert.True(root.DoBarCodeOperation(printer, EnumCollection.BarcodeOperation.INSTALL, true));
            Assert.Equal(new[] { Script("XIBU.ps"), Script("TestIBU.prn") }, Printers.JobsAfter(Printers.Full, seen, 2));
            Assert.True(root.GetBarCodeInstalledStatus(printer));

            seen = Printers.Jobs(Printers.Full).Length;
            Assert.True(root.DoBarCodeOperation(printer, EnumCollection.BarcodeOperation.TEST_PRINT));
            Assert.Equal(Script("TestIBU.prn"), Printers.JobsAfter(Printers.Full, seen).Single());

            seen = Printers.Jobs(Printers.Full).Length;
            Assert.True(root.DoBarCodeOperation(printer, EnumCollection.BarcodeOperation.DELETE));
            Assert.Equal(Script("deleteIBU.ps"), Printers.JobsAfter(Printers.Full, seen).Single());
            Assert.False(root.GetBarCodeInstalledStatus(printer));
        }

        [Fact]
        public void PrinterWithoutDiskOrFlashIsRefusedWhenItsProfileSaysSo()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = null;
            Assert.True(root.AddPrinter(Printers.Full, ref printer));
            printer.HDDSupport = false;
            printer.FlashSupport = false;
            printer.SupportFlashIfNoHDD = 1;
            int seen = Printers.Jobs(Printers.Full).Length;

            Assert.False(root.DoBarCodeOperation(printer, EnumCollection.BarcodeOperation.INSTALL, true));

            // A raw job is spooled only after a second with no data, so waiting 1.5 s gives any
            // job sent by mistake time to show up in the count.
            System.Threading.Thread.Sleep(1500);
            Assert.Equal(seen, Printers.Jobs(Printers.Full).Length);
            Assert.False(root.GetBarCodeInstalledStatus(printer));
        }

        [Fact]
        public void BarcodeFollowsTheSettingAndVersionIsTheAssemblys()
        {
            FMURoot root = Printers.Root();
            string ini = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FMUConfig.ini");
            string settings = File.ReadAllText(ini);
            Assert.True(root.IsBarCodeEnabled());
            try
            {
                // The replace only matches the exact text with a \n line break; the finally puts
                // the original back so later tests read Enabled=1.
                File.WriteAllText(ini, settings.Replace("[BarCode]\nEnabled=1", "[BarCode]\nEnabled=0"));
                Assert.False(root.IsBarCodeEnabled());
            }
            finally
            {
                File.WriteAllText(ini, settings);
            }

            Assert.Equal(typeof(FMURoot).Assembly.GetName().Version.ToString(), root.Version());
        }
    }
}
