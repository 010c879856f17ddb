/*
 * Checks that FMURoot.Initialize succeeds with the current settings, sets up the printer list and
 * bar-code setting, and writes its start line to the log file under the user's application data.
 * It then stores a UserName value of the wrong registry kind to show that Initialize returns
 * false. The value is deleted again afterwards.
 */
using FMUController;
using Microsoft.Win32;
using System;
using System.IO;
using Xunit;

namespace FMU.Tests
{
    public class InitializeTests
    {
        [Fact]
        public void InitializeMakesTheUtilitiesReadsTheSettingsAndWritesTheLog()
        {
            FMURoot root = new FMURoot();

            Assert.True(root.Initialize());
            Assert.NotNull(root.GetPrinterList());
            Assert.True(root.IsBarCodeEnabled());
            string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obrefen", "FMU.log");
            Assert.Contains("FMU Application Logger Initialized", File.ReadAllText(log));

            // A stored value it can't read makes Initialize fail.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Obrefen\Obrefen Font Management Utility", "UserName", 7, RegistryValueKind.DWord);
            try
            {
                // A new FMURoot is needed so that Initialize reads the settings again with the
                // wrongly typed value in place.
                Assert.False(new FMURoot().Initialize());
            }
            finally
            {
                // The key must be opened writable for DeleteValue. The finally block removes the
                // value even when the assertion fails, so later Initialize calls are not affected.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Obrefen\Obrefen Font Management Utility", true))
                {
                    key.DeleteValue("UserName");
                }
            }
        }
    }
}
