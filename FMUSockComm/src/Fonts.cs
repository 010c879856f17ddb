/*
 * Manages fonts on a printer by sending script files as raw bytes to port 9100 through
 * SocketCommunication and reading the printer's text reply. Each operation loads a template from
 * the Scripts folder and fills in the @@@@FILENAME@@@@ and @@@@STORAGE@@@@ markers; adding a font
 * also splices the font file's bytes in at @@@@DATA@@@@. Add and delete return 0 for success and 1
 * when the reply contains "error" in any case, which includes the "Error" prefix the socket layer
 * adds on exceptions. The font list is built by parsing the reply to a fixed query script line by
 * line.
 */
using FMUDataModel;
using FMUSnmpUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;


namespace FMUSockComm
{
    /// <summary>
    /// Holds the three script paths and one SocketCommunication instance that every call reuses.
    /// All members are explicit IFontUtil implementations, so callers must reach them through the
    /// interface.
    /// </summary>
    public class Lowend_FontUtil : IFontUtil
    {
        private string query_font_file_path;
        private string add_font_template_file_path;
        private string delete_font_template_file_path;
        private SocketCommunication socket;
        /// <summary>
        /// The paths are resolved against the process's current directory at construction time, not
        /// the assembly location, so the Scripts folder must be found there when the object is
        /// created.
        /// </summary>
        public Lowend_FontUtil()
        {
            query_font_file_path = Path.Combine(Directory.GetCurrentDirectory(), "Scripts", "low_query_fonts.ps");
            add_font_template_file_path = Path.Combine(Directory.GetCurrentDirectory(), "Scripts", "low_add_font.ps");
            delete_font_template_file_path = Path.Combine(Directory.GetCurrentDirectory(), "Scripts", "low_delete_font.ps");
            socket = new SocketCommunication();
        }

        int IFontUtil.AddFont(string ipaddr, string fontFilePath)
        {
            int ret = 0;
            string mBuffer = File.ReadAllText(add_font_template_file_path);

            byte[] inputBuffer = File.ReadAllBytes(fontFilePath);

            // Example: for C:\fonts\Arial.TTF the filename marker becomes "arial.ttf" with quotes,
            // and storage is always DISK. The text is then cut at the data marker into a part
            // before it and a part after it.
            string[] mBuffers =
                Regex.Split(mBuffer.Replace("@@@@FILENAME@@@@", "\"" + Path.GetFileName(fontFilePath).ToLower() + "\"")
                        .Replace("@@@@STORAGE@@@@", "DISK"), "@@@@DATA@@@@");

            var buffer1 = Encoding.UTF8.GetBytes(mBuffers[0]);
            var buffer2 = Encoding.UTF8.GetBytes(mBuffers[1]);
            // The raw font bytes go between the two UTF-8 text halves unchanged, so the binary
            // data never passes through a text encoding.
            var buffer = buffer1.Concat(inputBuffer).Concat(buffer2).ToArray();

            string message = socket.Send2Port9100(ipaddr, ref buffer);
            // An empty reply counts as success and returns 0.
            if (message.ToLower().Contains( "error"))
            {
                ret = 1;
            }
            return ret;
        } // AddFont

        int IFontUtil.DeleteFont(string ipaddr,string fontName)
        {
            int ret = 0;
            // A blank or whitespace-only name fails with 1 before any template is read or the
            // printer is contacted.
            if (fontName.Trim().Length == 0)
            {
                ret = 1;
                return ret;
            }
            string inputTemplate = "";
                        
            inputTemplate = File.ReadAllText(delete_font_template_file_path);
            // Unlike AddFont, the name is quoted as given, with no lowercasing or path stripping.
            inputTemplate = inputTemplate.Replace("@@@@FILENAME@@@@", "\""+fontName + "\"");
            inputTemplate = inputTemplate.Replace("@@@@STORAGE@@@@", "DISK");

            var buffer = Encoding.UTF8.GetBytes(inputTemplate);

            string message = socket.Send2Port9100(ipaddr, ref buffer);

            if (message.ToLower().Contains("error"))
            {
                ret = 1;
            }
            return ret;
        }

        List<Font_data> IFontUtil.GetPrinterFontList(string ipAddress, int StartingIndex, int FlashIndex, int NameIndex)
        {
            List<Font_data> fontList = new List<Font_data>();
            // The reply is split on carriage returns only. A line feed that follows a return stays
            // at the start of the next piece, where it lands in element 0, which is never read.
            var results = socket.Send2Port9100(ipAddress, query_font_file_path).Split('\r').ToList();
            foreach (var s in results)
            {
                // Example: "%disk0%fonts/Arial.ttf" splits into "", "disk0", "fonts", "Arial.ttf",
                // giving storage "disk0" and name "Arial.ttf". A piece with no separator has no
                // element 1 and is skipped by the check below.
                var temp_list = s.Split('%', '/').ToList();
                var storageType = temp_list.ElementAtOrDefault(1)?.ToLower();
                var font_file_name = temp_list.ElementAtOrDefault(temp_list.Count() - 1);

                if (!string.IsNullOrWhiteSpace(storageType) && !string.IsNullOrWhiteSpace(font_file_name))
                {
                    Font_data font_data = new Font_data();
                    font_data.Font_Name = font_file_name;
                    // FontID and Index are always 0 for entries built from this query.
                    font_data.FontID = 0;
                    font_data.Index = 0;
                    var lowerFontName = font_file_name.ToLower();
                    // Extensions are matched with Contains anywhere in the name and tested in this
                    // order, so the first matching group wins. A name that matches none is
                    // Unknown_PDL.
                    if (lowerFontName.Contains(".ttf"))
                    {
                        font_data.FontType = (int)FontData.SupportedPDLType.TTF;
                    }
                    else if (lowerFontName.Contains(".p5") || lowerFontName.Contains(".xl") ||
                        lowerFontName.Contains(".sfnt5") || lowerFontName.Contains(".bfnt5") ||
                        lowerFontName.Contains(".hpp"))
                    {
                        font_data.FontType = (int)FontData.SupportedPDLType.PCL;
                    }
                    else if (lowerFontName.Contains(".tl") || lowerFontName.Contains(".type1") ||
                        lowerFontName.Contains(".ppd") || lowerFontName.Contains(".pfb"))
                    {
                        font_data.FontType = (int)FontData.SupportedPDLType.PS;
                    }
                    else { font_data.FontType = (int)FontData.SupportedPDLType.Unknown_PDL; }

                    // Only "rom" maps to Permanent/ROM; every other storage string, disk or not,
                    // maps to Downloaded/HDD.
                    if (storageType.Equals("rom"))
                    {
                        font_data.PersistenceStatus = (int)FontData.SupportedPersistenceType.Permanent;
                        font_data.StorageType = (int)FontData.SupportedStorageType.ROM;

                    }
                    else
                    {
                        font_data.PersistenceStatus = (int)FontData.SupportedPersistenceType.Downloaded;
                        font_data.StorageType = (int)FontData.SupportedStorageType.HDD;

                    }
                    fontList.Add(font_data);
                }
            }
            return fontList;

        } // GetPrinterFontList
        
    }
    
    /// <summary>
    /// In the shown implementation, DeleteFont and AddFont return 0 on success and 1 on failure.
    /// </summary>
    public interface IFontUtil
    {
        List<Font_data> GetPrinterFontList(string ipAddress, int StartingIndex, int FlashIndex, int NameIndex);
        int DeleteFont(string ipaddr, string fontName);
        int AddFont(string ipaddr, string fontFilePath);
    }


}
