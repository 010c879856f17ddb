/*
 * Takes exactly one printer address, creates and initializes an FMURoot, and asks it to fill a
 * PrinterData for that address. It then hands the filled object to the other AddPrinter overload
 * and prints the model, PDL support and font list. Exit code 2 means a wrong argument count, 1
 * means the first AddPrinter call returned false, and 0 means success.
 */
using FMUController;
using FMUDataModel;
using System;

namespace FmuExample
{
    /// <summary>
    /// Adds the printer at the given address to the saved list and shows what it holds:
    ///   mono FmuExample.exe 10.77.0.11
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: FmuExample.exe PRINTER-IP-ADDRESS");
                return 2;
            }
            FMURoot root = new FMURoot();
            root.Initialize();

            PrinterData printer = null;
            // Only when this call returns true does printer hold a value; otherwise the program
            // exits before it is used.
            if (!root.AddPrinter(args[0], ref printer))
            {
                Console.Error.WriteLine("No supported printer answers at " + args[0]);
                return 1;
            }
            root.AddPrinter(printer);

            Console.WriteLine("Model: " + printer.ModelName);
            Console.WriteLine("PostScript: " + (printer.PSSupport ? "yes" : "no") + ", PCL: " + (printer.PCLSupport ? "yes" : "no"));
            FontListData fonts = root.GetFontList(printer.IPAddress);
            Console.WriteLine("Fonts (" + fonts.FontsCount + "):");
            foreach (FontData font in fonts)
            {
                Console.WriteLine("  " + font.FontName + " (" + font.PDLType + ", " + font.PersistenceType + ", " + font.StorageType + ")");
            }
            return 0;
        }
    }
}
