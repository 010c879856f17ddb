/*
 * Checks how FMURoot.GetFontType sorts files into font and print-job types, using a system
 * TrueType font, a Type 1 font in PFB and PFA form, a plain text file and small files written on
 * the spot. The helper TypeOf wraps every check. It builds a FontData that holds only the path,
 * has GetFontType fill it through ref, and hands it back so the test can read the names and types
 * found.
 */
using FMUController;
using FMUDataModel;
using System.IO;
using Xunit;

namespace FMU.Tests
{
    public class FontTypeTests
    {
        /// <summary>
        /// Asserts the bool that GetFontType returns and gives back the FontData as it stands after
        /// the ref call, so a refused file can still be checked for its PDLType.
        /// </summary>
        private static FontData TypeOf(FMURoot root, string path, bool expected)
        {
            FontData font = new FontData { FontFilePath = path };
            Assert.Equal(expected, root.GetFontType(ref font));
            return font;
        }

        [Fact]
        public void ConverterGivesNameAndTypeOfFontFilesAndRefusesOthers()
        {
            FMURoot root = Printers.Root();
            // Each test gets its own new temporary folder, so files written by one test cannot
            // collide with those of another.
            string folder = Fonts.Folder();

            FontData ttf = TypeOf(root, Fonts.TrueType, true);
            Assert.Equal("DejaVu Sans", ttf.FontName);
            Assert.Equal("DejaVuSans", ttf.PSFontName);
            Assert.Equal(FontData.SupportedPDLType.TTF, ttf.PDLType);
            // The conversions are flags, so the TrueType font must offer exactly PS and PCL
            // combined.
            Assert.Equal(FontData.eTTFSupportedConversion.PS | FontData.eTTFSupportedConversion.PCL, ttf.TTFSupportedConversion);

            string pfb = Fonts.Pfb(folder);
            string pfa = Path.Combine(folder, "NimbusSans-Regular.pfa");
            // The test takes a return value of 0 from PfbToPFA as a successful conversion.
            Assert.Equal(0, new ConverterUtil().PfbToPFA(pfb, pfa));
            // The segmented binary file and its ASCII conversion must be read as the same Type 1
            // font.
            foreach (string type1 in new[] { pfb, pfa })
            {
                FontData font = TypeOf(root, type1, true);
                Assert.Equal("Nimbus Sans", font.FontName);
                Assert.Equal(FontData.SupportedPDLType.PS, font.PDLType);
                Assert.Equal(FontData.SupportedPDLSubType.PS_Type1, font.PDLSubType);
            }
            Assert.StartsWith("%!PS-AdobeFont", File.ReadAllText(pfa));

            // Plain text is refused: GetFontType returns false and the type stays Unknown_PDL.
            Assert.Equal(FontData.SupportedPDLType.Unknown_PDL, TypeOf(root, Fonts.Text(folder, "notes.txt", "not a font"), false).PDLType);
        }

        [Fact]
        public void PrintJobFilesAreTypedByTheirExtensionAndContent()
        {
            FMURoot root = Printers.Root();
            string folder = Fonts.Folder();

            // A .prn file is typed as EXP with subtype PRN_File.
            FontData prn = TypeOf(root, Fonts.Text(folder, "form.prn", "\u001B&f1y0XPAGE@ABCDEFG\u001B&f1X"), true);
            Assert.Equal(FontData.SupportedPDLType.EXP, prn.PDLType);
            Assert.Equal(FontData.SupportedPDLSubType.PRN_File, prn.PDLSubType);
            // Files with the same .exp extension get different subtypes from their content alone.
            Assert.Equal(FontData.SupportedPDLSubType.EXP_PS_File, TypeOf(root, Fonts.Text(folder, "a.exp", "%!PS-Adobe-2.0\n"), true).PDLSubType);
            Assert.Equal(FontData.SupportedPDLSubType.EXP_File, TypeOf(root, Fonts.Text(folder, "b.exp", "@PJL FSDOWNLOAD\n"), true).PDLSubType);
            Assert.Equal(FontData.SupportedPDLSubType.EXP_PCL_File, TypeOf(root, Fonts.Text(folder, "c.exp", "\u001B*c1D"), true).PDLSubType);
        }
    }
}
