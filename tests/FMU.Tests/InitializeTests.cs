using FMUController;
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
        }
    }
}
