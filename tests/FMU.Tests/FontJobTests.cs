/*
 * Exercises FMURoot's font operations end to end: reading font lists over SNMP or by PostScript
 * query, deleting fonts, listing a folder, and adding or exporting fonts as PostScript, PCL or PJL
 * download jobs. Most tests take the count of jobs a printer has kept, run one operation, then
 * inspect only the jobs that came after it. The low-end printer answers its PostScript jobs from
 * files under its state folder, so adding and deleting there can be checked on disk. Helpers read
 * a font's type before setting its target, convert a PFB to a PFA, and check that a PJL download's
 * SIZE matches its payload.
 */
using FMUController;
using FMUDataModel;
using FMUSnmpUtil;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FMU.Tests
{
    public class FontJobTests
    {
        /// <summary>
        /// The type is read from the file before the target is set; a caller that passes no target
        /// leaves TargetPDLType at 0, and a failed type read stops the test here.
        /// </summary>
        private static FontData Font(FMURoot root, string path, FontData.SupportedPDLType target = 0)
        {
            FontData font = new FontData { FontFilePath = path };
            Assert.True(root.GetFontType(ref font));
            font.TargetPDLType = target;
            return font;
        }

        /// <summary>
        /// Converts the PFB that Fonts.Pfb puts in the folder to a PFA under the given name, then
        /// deletes the PFB so a folder listing sees only the PFA; a non-zero converter result fails
        /// the test.
        /// </summary>
        private static string Pfa(string folder, string name = "NimbusSans-Regular.pfa")
        {
            string pfa = Path.Combine(folder, name);
            Assert.Equal(0, new ConverterUtil().PfbToPFA(Fonts.Pfb(folder), pfa));
            File.Delete(Path.Combine(folder, "NimbusSans-Regular.pfb"));
            return pfa;
        }

        /// <summary>
        /// SIZE on the FSDOWNLOAD line counts the bytes that follow it, up to the closing UEL.
        /// </summary>
        private static void AssertDownloadSize(string job)
        {
            Match download = Regex.Match(job, "@PJL FSDOWNLOAD FORMAT:BINARY NAME=\"[^\"]*\" SIZE=(\\d+)\r\n");
            Assert.True(download.Success, "no FSDOWNLOAD in the job");
            // start is the index just after the header's CRLF. If it is 40 and the job's last UEL
            // begins at 140, SIZE must read 100. The last UEL is used because PCL jobs also open
            // with one.
            int start = download.Index + download.Length;
            Assert.Equal(int.Parse(download.Groups[1].Value), job.LastIndexOf("\u001B%-12345X", StringComparison.Ordinal) - start);
        }

        [Fact]
        public void FontListOverSnmpIsReadOnceThenCached()
        {
            FMURoot root = Printers.Root();
            Printers.Saved(root, Printers.Full);

            // The first call reads the list from the printer over SNMP.
            FontListData fonts = root.GetFontList(Printers.Full);

            Assert.True(fonts.IsFontsLoaded);
            Assert.Equal(new[] { "Courier", "CG Times", "FMU-Sans", "FMU-Serif" }, fonts.Select(f => f.FontName));
            FontData times = fonts[1];
            // Index counts from 1: the second entry has Index 2.
            Assert.Equal(2, times.Index);
            Assert.Equal(102, times.FontID);
            Assert.Equal(FontData.SupportedPDLType.PCL, times.PDLType);
            Assert.Equal(FontData.SupportedPersistenceType.Permanent, times.PersistenceType);
            Assert.Equal(FontData.SupportedStorageType.ROM, times.StorageType);
            Assert.Equal(FontData.SupportedStorageType.HDD, fonts[2].StorageType);
            Assert.Equal(FontData.SupportedPersistenceType.Downloaded, fonts[2].PersistenceType);
            Assert.Equal(FontData.SupportedStorageType.FLASH, fonts[3].StorageType);
            // Repeat calls return the very object cached on the printer's data; passing true
            // forces a fresh read and a new object.
            Assert.Same(fonts, root.GetFontList(Printers.Full));
            Assert.Same(fonts, root.GetPrinterList().GetPrinterData(Printers.Full).FontList);
            Assert.NotSame(fonts, root.GetFontList(Printers.Full, true));
        }

        [Fact]
        public void SnmpDeleteSetsTheDeleteObjectsForTheFontsIndex()
        {
            FMURoot root = Printers.Root();
            Printers.Saved(root, Printers.Full);
            // The font is taken from the printer's own list so DeleteFont gets the index the
            // printer reported.
            FontData font = root.GetFontList(Printers.Full).Single(f => f.FontName == "FMU-Sans");

            Assert.False(root.IsFontRemoved(Printers.Full, font));
            Assert.Equal(0, root.DeleteFont(Printers.Full, font));

            // The delete is checked by reading back, through a separate SNMP client, the two
            // objects it wrote; the values are compared exactly as written.
            ISNMPClient client = SNMPClient.GetSNMPClient(Printers.Full, null, 2000);
            Assert.Equal("1902", client.Get("1.3.6.1.4.1.253.8.53.5.2.1.2.1"));
            Assert.Equal("OI=1.3.6.1.4.1.253.8.57.3.1.1:OV=3:", client.Get("1.3.6.1.4.1.253.8.53.5.2.1.3.1"));
            // A font the printer does not list counts as removed.
            Assert.True(root.IsFontRemoved(Printers.Full, new FontData { FontName = "Not There", PDLType = FontData.SupportedPDLType.PS }));
        }

        [Fact]
        public void LowEndPrinterListsAddsAndDeletesFontsOverPort9100()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = Printers.Saved(root, Printers.LowEnd);
            string folder = Fonts.Folder();
            // Add and delete are allowed here because the printer answers the PJL file-system
            // query with a directory and no error.
            Assert.True(root.IsAddDeleteFontSupported(printer));

            FontListData before = root.GetFontList(Printers.LowEnd);
            // The list is built from the printer's answer to the filenameforall query, which names
            // its ROM fonts and the files on its disk.
            Assert.Equal(new[] { "courier.pfb", "helvetica" }, before.Select(f => f.FontName));
            Assert.Equal(FontData.SupportedPDLType.PS, before[0].PDLType);
            Assert.Equal(FontData.SupportedPDLType.TTF, before[1].PDLType);
            Assert.Equal(FontData.SupportedStorageType.ROM, before[1].StorageType);

            string ttf = Fonts.Copy(Fonts.TrueType, folder, "FMUSans.TTF");
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, Font(root, ttf)));
            // The printer stores exactly the bytes between the job's FMUStore line and its end
            // marker, under the file name the job carries. Matching them with the source shows the
            // font arrived unaltered under a lower-case name.
            Assert.Equal(File.ReadAllBytes(ttf), File.ReadAllBytes(Path.Combine(Printers.State(Printers.LowEnd), "disk", "fonts", "fmusans.ttf")));
            // Reading the list again shows the new disk file, named without its extension and
            // stored as HDD.
            FontData added = root.GetFontList(Printers.LowEnd).Single(f => f.FontName == "fmusans");
            Assert.Equal(FontData.SupportedStorageType.HDD, added.StorageType);
            Assert.False(root.IsFontRemoved(Printers.LowEnd, added));

            int jobs = Printers.Jobs(Printers.LowEnd).Length;
            // A blank font name returns 1 and sends nothing, as the unchanged job count shows.
            Assert.Equal(1, root.DeleteFont(Printers.LowEnd, new FontData { FontName = " " }));
            Assert.Equal(jobs, Printers.Jobs(Printers.LowEnd).Length);

            // A real delete removes the file from the printer's disk, so the next listing no
            // longer has it.
            Assert.Equal(0, root.DeleteFont(Printers.LowEnd, added));
            Assert.DoesNotContain(root.GetFontList(Printers.LowEnd), f => f.FontName == "fmusans");
            Assert.True(root.IsFontRemoved(Printers.LowEnd, added));
        }

        [Fact]
        public void RestrictedPjlFileAccessRefusesAddAndDelete()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = Printers.Saved(root, Printers.LowEnd);
            // While this file exists the printer answers the PJL file-system query with
            // FILEERROR=3, which must turn add and delete off. The finally removes it so other
            // tests see an unrestricted printer.
            string restricted = Path.Combine(Printers.State(Printers.LowEnd), "pjl-restricted");
            File.WriteAllText(restricted, "");
            try
            {
                Assert.False(root.IsAddDeleteFontSupported(printer));
            }
            finally
            {
                File.Delete(restricted);
            }
            // The full printer, whose query gets no error, still allows them.
            Assert.True(root.IsAddDeleteFontSupported(Printers.Saved(root, Printers.Full)));
        }

        [Fact]
        public void FolderListingShowsSubfoldersAndFontsAndMarksThoseThePrinterHolds()
        {
            FMURoot root = Printers.Root();
            Printers.Saved(root, Printers.Full);
            // Loading the font list first stores it on the printer's data, which the listing uses
            // to mark the fonts the printer holds.
            root.GetFontList(Printers.Full);
            PrinterData printer = root.GetPrinterList().GetPrinterData(Printers.Full);
            string folder = Fonts.Folder();
            Directory.CreateDirectory(Path.Combine(folder, "more"));
            Fonts.Copy(Fonts.TrueType, folder);
            // The PFA is saved under the file name Courier, a name in the printer's list, while
            // the listing shows the font's own name; the test expects that entry to be marked as
            // held.
            Pfa(folder, "Courier");
            // notes.txt is not a font and must be left out, which gives four entries: the
            // subfolder first, then two fonts and the print job.
            Fonts.Text(folder, "notes.txt", "not a font");
            Fonts.Text(folder, "form.prn", "\u001B&f1y0XPAGE@ABCDEFG");

            FontFilesList files = root.GetFontNamesInFolder(folder, ref printer);

            Assert.Equal(FontFilesData.eFileType.DIRECTORY, files[0].Type);
            Assert.Equal(Path.DirectorySeparatorChar + "more", files[0].FileName);
            Assert.Equal(4, files.Count);
            // Print jobs are typed EXP; skipping the first of the rest drops the subfolder, and
            // ordinal sorting keeps the check independent of listing order.
            Assert.Equal(new[] { "DejaVu Sans", "Nimbus Sans" }, files.Where(f => f.FontType != FontData.SupportedPDLType.EXP).Skip(1).Select(f => f.FileName).OrderBy(n => n, StringComparer.Ordinal));
            FontFilesData ttf = files.Single(f => f.FileName == "DejaVu Sans");
            Assert.Equal(FontData.SupportedPDLType.TTF, ttf.FontType);
            // DejaVu Sans is not in the printer's list, and a TrueType font is offered for both
            // PostScript and PCL.
            Assert.False(ttf.IsExist);
            Assert.True(ttf.IsPSSupported && ttf.IsPCLSupported);
            Assert.True(files.Single(f => f.FileName == "Nimbus Sans").IsExist);
            // A print job is named by the last '\' part of its path, so here by the whole path.
            Assert.EndsWith("form.prn", files.Single(f => f.FontType == FontData.SupportedPDLType.EXP).FileName);
        }

        [Fact]
        public void PostScriptFontGoesOutAsOneDownloadJob()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = Printers.Saved(root, Printers.Full);
            string pfa = Pfa(Fonts.Folder());
            int seen = Printers.Jobs(Printers.Full).Length;

            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, Font(root, pfa)));

            string job = Printers.JobsAfter(Printers.Full, seen).Single();
            // The font goes out as a single job: the writetodisk script header, then the
            // download_font call with the PFA text between the two markers.
            Assert.StartsWith("%!PS-Adobe-2.0\n%%Title:writetodisk.ps", job);
            Assert.Contains("(Nimbus Sans)download_font\r\n_FontDownload_\n" + File.ReadAllText(pfa) + "_FontDownload_EOF_\n", job);
        }

        [Fact]
        public void TrueTypeFontGoesOutConvertedToEachFormAsked()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = Printers.Saved(root, Printers.Full);
            string ttf = Fonts.Copy(Fonts.TrueType, Fonts.Folder());

            int seen = Printers.Jobs(Printers.Full).Length;
            // Sent as PostScript, the TrueType font becomes a Type 42 font.
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, Font(root, ttf, FontData.SupportedPDLType.PS)));
            string ps = Printers.JobsAfter(Printers.Full, seen).Single();
            Assert.Contains("(DejaVuSans)download_font", ps);
            Assert.Contains("/FontType 42 def", ps);

            seen = Printers.Jobs(Printers.Full).Length;
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, Font(root, ttf, FontData.SupportedPDLType.PCL)));
            string pcl = Printers.JobsAfter(Printers.Full, seen).Single();
            // Sent as PCL, it becomes a PJL job that stores the font under 0:\pcl\fonts by its
            // family name and carries the PCL font escapes.
            Assert.StartsWith("\u001B%-12345X@PJL\n", pcl);
            Assert.Contains("NAME=\"0:\\pcl\\fonts\\DejaVu Sans\"", pcl);
            Assert.Contains("\u001B*c0D\u001B)s", pcl);
            AssertDownloadSize(pcl);

            seen = Printers.Jobs(Printers.Full).Length;
            // PSANDPCL on a font whose type was read gives two jobs, PostScript first and then
            // PCL.
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, Font(root, ttf, FontData.SupportedPDLType.PSANDPCL)));
            string[] both = Printers.JobsAfter(Printers.Full, seen, 2);
            Assert.Equal(2, both.Length);
            Assert.Contains("/FontType 42 def", both[0]);
            AssertDownloadSize(both[1]);

            // A font whose type was not read first goes out as one job holding both halves.
            seen = Printers.Jobs(Printers.Full).Length;
            FontData unread = new FontData { FontFilePath = ttf, TargetPDLType = FontData.SupportedPDLType.PSANDPCL };
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, unread));
            string combined = Printers.JobsAfter(Printers.Full, seen).Single();
            Assert.Single(Regex.Matches(combined, "@PJL FSDOWNLOAD"));
            Assert.Contains("/FontType 42 def", combined);
        }

        [Fact]
        public void PclSoftFontAndOverlayGoOutAsPjlDownloads()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = Printers.Saved(root, Printers.Full);
            string folder = Fonts.Folder();
            string softFont = Path.Combine(folder, "DejaVuSans.sfp");
            // The soft font is made by converting the TrueType file to PCL first; reading its type
            // must then report PCL TrueType.
            Assert.Equal(ConverterUtil.ConverterError.CNVT_SUCCESS, new ConverterUtil().TtfToPCL(Fonts.TrueType, softFont, false));

            int seen = Printers.Jobs(Printers.Full).Length;
            FontData pcl = Font(root, softFont);
            Assert.Equal(FontData.SupportedPDLSubType.PCL_TrueType, pcl.PDLSubType);
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, pcl));
            AssertDownloadSize(Printers.JobsAfter(Printers.Full, seen).Single());

            seen = Printers.Jobs(Printers.Full).Length;
            // FontID 12 becomes the macro number, both in the stored path and in the escape
            // sequences wrapped around the overlay body.
            FontData overlay = Font(root, Fonts.Text(folder, "letterhead.prn", "\u001BE\u001B&l0OLETTERHEAD\u001B&f1X@PJL EOJ\n"));
            overlay.FontID = 12;
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, overlay));
            string macro = Printers.JobsAfter(Printers.Full, seen).Single();
            Assert.Contains("NAME=\"0:\\pcl\\macros\\12\"", macro);
            // The overlay loses its last '@' and the seven characters after it.
            Assert.Contains("\u001B&f12y0X\u001BE\u001B&l0OLETTERHEAD\u001B&f1X\n\u001B&f12y1x10X", macro);
            AssertDownloadSize(macro);

            // An overlay with no '@' goes out whole, its bytes unchanged.
            string binary = Path.Combine(folder, "memo.prn");
            // The high bytes show whether the overlay passes through byte for byte: each appears
            // in the expected text as the character with the same value.
            File.WriteAllBytes(binary, new byte[] { 0x1B, (byte)'E', 0xE9, 0xFF, 0x80, (byte)'\n' });
            seen = Printers.Jobs(Printers.Full).Length;
            overlay = Font(root, binary);
            overlay.FontID = 12;
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, overlay));
            Assert.Contains("\u001B&f12y0X\u001BE\u00E9\u00FF\u0080\n\u001B&f12y1x10X", Printers.JobsAfter(Printers.Full, seen).Single());
        }

        [Fact]
        public void AddToTheV3PrinterGoesOverLpr()
        {
            FMURoot root = Printers.Root();
            // SNMPv3 credentials are given to the controller before the V3-only printer is saved.
            root.UpdateSNMPV3Info(Printers.FmuUser());
            PrinterData printer = Printers.Saved(root, Printers.V3Only);
            string pfa = Pfa(Fonts.Folder());
            int seen = Printers.Jobs(Printers.V3Only).Length;

            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.AddFont(printer, Font(root, pfa)));

            // The raw list gives spool file paths, whose names hold the queue FMU and the name of
            // the LPR control or data file.
            string[] jobs = Printers.Jobs(Printers.V3Only).Skip(seen).ToArray();
            Assert.Equal(2, jobs.Length);
            // The control file comes first and the data file second; the data file holds the
            // PostScript download.
            Assert.Contains("-lpr-FMU-cfA000", jobs[0]);
            Assert.Contains("-lpr-FMU-dfA000", jobs[1]);
            Assert.Contains("(Nimbus Sans)download_font", File.ReadAllText(jobs[1]));
        }

        [Fact]
        public void FileThatIsNotAFontIsRefusedAndExportWritesTheJobInstead()
        {
            FMURoot root = Printers.Root();
            PrinterData printer = Printers.Saved(root, Printers.Full);
            string folder = Fonts.Folder();
            int seen = Printers.Jobs(Printers.Full).Length;

            FontData text = new FontData { FontFilePath = Fonts.Text(folder, "notes.txt", "not a font") };
            // A .txt file is refused by its extension before anything is sent.
            Assert.Equal(FontUtility.eFontErrorCode.eFileExtentionNotSupprted, root.AddFont(printer, text));

            string export = Path.Combine(folder, "fonts.exp");
            // Export writes the download job to a file instead of sending it to the printer.
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.ExportFontListToFile(printer, Font(root, Pfa(folder)), export));
            Assert.Contains("(Nimbus Sans)download_font", File.ReadAllText(export));

            // A model that is first tried with a direct TrueType job, exporting to a file that exists.
            PrinterData listed = null;
            Assert.True(root.AddPrinter(Printers.Full, ref listed));
            listed.ModelName = "Obrefen 7120";
            // The export file already exists from the step above; afterwards it holds the PCL
            // download for DejaVu Sans.
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.ExportFontListToFile(listed, Font(root, Fonts.Copy(Fonts.TrueType, folder)), export, FontData.SupportedPDLType.PCL));
            Assert.Contains("NAME=\"0:\\pcl\\fonts\\DejaVu Sans\"", File.ReadAllText(export));
            // No step in this test sent a job to the printer.
            Assert.Equal(seen, Printers.Jobs(Printers.Full).Length);
        }

        [Fact]
        public void ExportForAPrinterWithFlashAndNoDiskWritesFlashHeadersThenDiskHeadersAgain()
        {
            FMURoot root = Printers.Root();
            PrinterData flashOnly = null;
            Assert.True(root.AddPrinter(Printers.LowEnd, ref flashOnly));
            // A freshly added low-end printer reports flash and no hard disk; with
            // SupportFlashIfNoHDD set to 1, exports target the flash.
            Assert.True(flashOnly.FlashSupport && !flashOnly.HDDSupport);
            flashOnly.SupportFlashIfNoHDD = 1;
            string folder = Fonts.Folder();
            string pfa = Pfa(folder);

            string ps = Path.Combine(folder, "ps.exp");
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.ExportFontListToFile(flashOnly, Font(root, pfa), ps));
            // PostScript exports then name the cartridge device, and PCL exports use drive 1:
            // instead of 0:.
            Assert.Contains("/DISK(%cartridge %fonts/) def", File.ReadAllText(ps));
            string pcl = Path.Combine(folder, "pcl.exp");
            FontData ttf = Font(root, Fonts.Copy(Fonts.TrueType, folder));
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.ExportFontListToFile(flashOnly, ttf, pcl, FontData.SupportedPDLType.PCL));
            Assert.Contains("NAME=\"1:\\pcl\\fonts\\DejaVu Sans\"", File.ReadAllText(pcl));

            string disk = Path.Combine(folder, "disk.exp");
            // The full printer has a disk, so it gets the disk device again; the expected header
            // has a space before the parenthesis here and none in the flash case.
            Assert.Equal(FontUtility.eFontErrorCode.eSuccess, root.ExportFontListToFile(Printers.Saved(root, Printers.Full), Font(root, pfa), disk));
            Assert.Contains("/DISK (%disk %fonts/) def", File.ReadAllText(disk));
        }
    }
}
