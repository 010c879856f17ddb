// Stand-in printer (a device, not rebuilt): the job side of one printer on the private test
// network. It takes raw jobs on TCP 9100 and LPR jobs (RFC 1179) on TCP 515, keeps each job in
// STATE/spool, and answers the few jobs the libraries send as a printer's interpreter would:
// PJL file-system queries, and for a low-end printer the font query, add-font and delete-font
// PostScript jobs of FMUController's Scripts folder (low_*.ps), whose operators it recognizes.
//   mono PrinterListener.exe STATE [ROM-FONT-LIST]
// STATE/disk/fonts holds the fonts stored on its disk; the file STATE/pjl-restricted, when
// present, says PJL file access is restricted.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace PrinterStandIn
{
    public static class PrinterListener
    {
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
        private static string _state;
        private static string[] _romFonts = new string[0];
        private static int _jobNumber;

        public static void Main(string[] args)
        {
            _state = args[0];
            if (args.Length > 1)
            {
                _romFonts = File.ReadAllLines(args[1]).Where(l => l.Trim().Length > 0).ToArray();
            }
            Directory.CreateDirectory(Path.Combine(_state, "spool"));
            Directory.CreateDirectory(Path.Combine(_state, "disk", "fonts"));
            var raw = new TcpListener(IPAddress.Any, 9100);
            var lpr = new TcpListener(IPAddress.Any, 515);
            raw.Start();
            lpr.Start();
            new Thread(() => Serve(lpr, (client, number) => ServeLpr(client))) { IsBackground = true }.Start();
            Serve(raw, ServeRaw);
        }

        /// <summary>
        /// Each connection gets the next job number as it is accepted, so jobs keep the order
        /// they arrived in.
        /// </summary>
        private static void Serve(TcpListener listener, Action<TcpClient, int> handler)
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                int number = NextJob();
                new Thread(() =>
                {
                    try
                    {
                        using (client) handler(client, number);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e.Message);
                    }
                }) { IsBackground = true }.Start();
            }
        }

        private static int NextJob() => Interlocked.Increment(ref _jobNumber);

        private static string Spool(int number, string kind, byte[] data)
        {
            string path = Path.Combine(_state, "spool", string.Format("{0:D3}-{1}", number, kind));
            File.WriteAllBytes(path, data);
            return path;
        }

        /// <summary>
        /// A raw job ends when the sender closes or stops sending for a second.
        /// </summary>
        private static void ServeRaw(TcpClient client, int number)
        {
            NetworkStream stream = client.GetStream();
            client.ReceiveTimeout = 1000;
            var job = new MemoryStream();
            var buffer = new byte[65536];
            while (true)
            {
                int n;
                try
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                }
                catch (IOException)
                {
                    break;
                }
                if (n <= 0) break;
                job.Write(buffer, 0, n);
            }
            byte[] data = job.ToArray();
            Spool(number, "9100", data);
            string answer = Interpret(data);
            if (answer.Length > 0)
            {
                byte[] bytes = Latin1.GetBytes(answer);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush();
            }
        }

        private static string Interpret(byte[] data)
        {
            string text = Latin1.GetString(data);
            string fonts = Path.Combine(_state, "disk", "fonts");
            if (text.Contains("@PJL FSQUERY"))
            {
                return File.Exists(Path.Combine(_state, "pjl-restricted"))
                    ? "@PJL FSQUERY NAME=\"0:\\\" FILEERROR=3\r\n"
                    : "@PJL FSQUERY NAME=\"0:\\\" TYPE=DIR\r\n";
            }
            if (text.Contains("filenameforall"))
            {
                var answer = new StringBuilder();
                foreach (string rom in _romFonts) answer.Append("%rom%fonts/" + rom + "\r");
                foreach (string file in Directory.GetFiles(fonts).OrderBy(f => f)) answer.Append("%disk0%fonts/" + Path.GetFileName(file) + "\r");
                return answer.ToString();
            }
            Match name = Regex.Match(text, @"/FMUName \(""([^""]*)""\)");
            if (name.Success && text.Contains("/SubFileDecode filter"))
            {
                const string start = "FMUStore\n", end = "%%FMUEndOfFontData%%";
                int from = text.IndexOf(start, text.IndexOf("} bind def", StringComparison.Ordinal), StringComparison.Ordinal) + start.Length;
                int to = text.IndexOf(end, from, StringComparison.Ordinal);
                File.WriteAllBytes(Path.Combine(fonts, Path.GetFileName(name.Groups[1].Value)), data.Skip(from).Take(to - from).ToArray());
                return "FMU: font stored\r\n";
            }
            if (name.Success && text.Contains("deletefile"))
            {
                string path = Path.Combine(fonts, Path.GetFileName(name.Groups[1].Value));
                if (!File.Exists(path)) return "FMU: error deleting font\r\n";
                File.Delete(path);
                return "FMU: font deleted\r\n";
            }
            return "";
        }

        /// <summary>
        /// The receiving side of RFC 1179: one queue per connection, then control and data files.
        /// </summary>
        private static void ServeLpr(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            string command = ReadLine(stream);
            if (command == null || command.Length < 2 || command[0] != '\u0002')
            {
                stream.WriteByte(1);
                return;
            }
            string queue = command.Substring(1);
            stream.WriteByte(0);
            string sub;
            while ((sub = ReadLine(stream)) != null && sub.Length > 0)
            {
                string[] parts = sub.Substring(1).Split(new[] { ' ' }, 2);
                int length;
                if ((sub[0] != '\u0002' && sub[0] != '\u0003') || parts.Length != 2 || !int.TryParse(parts[0], out length))
                {
                    stream.WriteByte(1);
                    return;
                }
                stream.WriteByte(0);
                byte[] content = ReadExactly(stream, length + 1);
                if (content[length] != 0)
                {
                    stream.WriteByte(1);
                    return;
                }
                Spool(NextJob(), "lpr-" + queue + "-" + parts[1].Trim(), content.Take(length).ToArray());
                stream.WriteByte(0);
            }
        }

        private static string ReadLine(NetworkStream stream)
        {
            var line = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n') line.Add((byte)b);
            return b < 0 && line.Count == 0 ? null : Latin1.GetString(line.ToArray());
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var data = new byte[count];
            for (int got = 0; got < count;)
            {
                int n = stream.Read(data, got, count - got);
                if (n <= 0) throw new IOException("LPR sender closed early");
                got += n;
            }
            return data;
        }
    }
}
