/*
 * Prepares font files for the tests. It uses fixed system font paths, a unique temporary folder
 * per call, and helpers that copy a font, write a text file, or rebuild a raw Type 1 font as a
 * segmented PFB. Pfb splits the raw font at its eexec marker and at its run of zeros. It then
 * writes each piece behind a segment header and ends the file with an end marker.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace FMU.Tests
{
    /// <summary>
    /// Font files to try: Debian's DejaVu TrueType and URW Type 1 fonts, and files made from them.
    /// </summary>
    public static class Fonts
    {
        public const string TrueType = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        public const string RawType1 = "/usr/share/fonts/type1/urw-base35/NimbusSans-Regular.t1";

        public static string Folder()
        {
            // The GUID in "N" format is 32 hex digits without hyphens, so each call gets a new
            // folder name that is safe to use as a path.
            string folder = Path.Combine(Path.GetTempPath(), "fmu-fonts-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The raw Type 1 font in PFB segments: the clear text, the binary eexec part, the trailer.
        /// </summary>
        public static string Pfb(string folder)
        {
            byte[] font = File.ReadAllBytes(RawType1);
            // ISO-8859-1 maps every byte to exactly one char, so string positions found here are
            // also byte offsets into the font array.
            string text = Encoding.GetEncoding("iso-8859-1").GetString(font);
            // The binary part starts after "eexec" (5 characters) plus the one character that
            // follows it, which is 6 characters past the match.
            int binary = text.IndexOf("eexec", StringComparison.Ordinal) + 6;
            // The first run of 64 '0' characters after the binary part marks where the clear-text
            // trailer begins.
            int trailer = text.IndexOf(new string('0', 64), binary, StringComparison.Ordinal);
            string path = Path.Combine(folder, "NimbusSans-Regular.pfb");
            using (var pfb = new BinaryWriter(File.Create(path)))
            {
                Segment(pfb, 1, font.Take(binary));
                Segment(pfb, 2, font.Skip(binary).Take(trailer - binary));
                Segment(pfb, 1, font.Skip(trailer));
                // Closes the PFB with the end-of-file marker, which is 0x80 followed by type 3 and
                // carries no length.
                pfb.Write(new byte[] { 0x80, 3 });
            }
            return path;
        }

        /// <summary>
        /// Writes one PFB segment: 0x80, the segment type, the length as a 4-byte little-endian int
        /// from BinaryWriter, then the data.
        /// </summary>
        private static void Segment(BinaryWriter pfb, byte type, System.Collections.Generic.IEnumerable<byte> data)
        {
            byte[] bytes = data.ToArray();
            pfb.Write((byte)0x80);
            pfb.Write(type);
            pfb.Write(bytes.Length);
            pfb.Write(bytes);
        }

        public static string Copy(string font, string folder, string name = null)
        {
            // A null name keeps the source file's own name. File.Copy throws if that file is
            // already in the folder.
            string path = Path.Combine(folder, name ?? Path.GetFileName(font));
            File.Copy(font, path);
            return path;
        }

        public static string Text(string folder, string name, string content)
        {
            string path = Path.Combine(folder, name);
            // WriteAllText writes UTF-8, so ASCII content such as escape characters lands byte for
            // byte.
            File.WriteAllText(path, content);
            return path;
        }
    }
}
