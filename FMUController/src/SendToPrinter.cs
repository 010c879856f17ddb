/*
 * Delivers a print-ready file to a printer in one of three ways: written straight to TCP port
 * 9100, sent as an LPR job to port 515, or passed unchanged through a Windows print queue. The two
 * network paths read the whole file into memory, log any exception and report 0 bytes, while the
 * queue path returns false instead. The LPR path is a fixed command sequence in which each step
 * must be acknowledged with a zero byte before the next one is sent.
 */
using FMUDataModel;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace FMUController
{
    /// <summary>
    /// Sends a job file to a printer: raw over TCP port 9100, as an LPR job (RFC 1179) to port 515,
    /// or raw through a Windows print queue.
    /// </summary>
    public static class SendToPrinter
    {
        private const int RAW_PORT = 9100;
        private const int LPR_PORT = 515;
        /// <summary>
        /// Thirty seconds, used for sends on both network paths and for waiting on LPR
        /// acknowledgements.
        /// </summary>
        private const int TIMEOUT_MS = 30000;

        /// <summary>
        /// Returns the bytes sent, 0 on failure.
        /// </summary>
        public static int Port9100Print(string strIPAddress, string strFilePath)
        {
            try
            {
                byte[] data = File.ReadAllBytes(strFilePath);
                using (TcpClient client = new TcpClient())
                {
                    // Only a send timeout is set, because the raw path never reads from the
                    // printer.
                    client.SendTimeout = TIMEOUT_MS;
                    client.Connect(IPAddress.Parse(strIPAddress), RAW_PORT);
                    using (NetworkStream stream = client.GetStream())
                    {
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                        // Closing the sending side tells the printer the job is complete before
                        // the connection is disposed.
                        client.Client.Shutdown(SocketShutdown.Send);
                    }
                }
                // The count is the file length, and a write that does not throw is taken as fully
                // sent.
                return data.Length;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return 0;
            }
        }

        /// <summary>
        /// Sends the file as an RFC 1179 job on the queue: a control file, then the data file, each
        /// acknowledged by the printer. Returns the data bytes sent, 0 on failure.
        /// </summary>
        public static int LPRPrint(string strIPAddress, string strFilePath, string strQueue, int nJobId)
        {
            try
            {
                byte[] data = File.ReadAllBytes(strFilePath);
                string strHost = Dns.GetHostName();
                // RFC 1179 limits the host name used in control-file and data-file names to 31
                // characters.
                if (strHost.Length > 31)
                {
                    strHost = strHost.Substring(0, 31);
                }
                // The job number is always three digits: 1234 gives "234" and 7 gives "007", so
                // jobs that are a multiple of 1000 apart share a name.
                string strJob = (Math.Abs(nJobId) % 1000).ToString("000");
                string strDataName = "dfA" + strJob + strHost;
                // The control-file lines follow RFC 1179: H is the host, P the user, l prints the
                // data file as is, U removes it after printing, and N gives the file name. Each
                // line ends in a newline.
                string strControl = "H" + strHost + "\n" + "P" + Environment.UserName + "\n" +
                    "l" + strDataName + "\n" + "U" + strDataName + "\n" + "N" + Path.GetFileName(strFilePath) + "\n";
                byte[] control = Encoding.ASCII.GetBytes(strControl);

                using (TcpClient client = new TcpClient())
                {
                    client.ReceiveTimeout = TIMEOUT_MS;
                    client.SendTimeout = TIMEOUT_MS;
                    client.Connect(IPAddress.Parse(strIPAddress), LPR_PORT);
                    using (NetworkStream stream = client.GetStream())
                    {
                        // Command 2 opens a receive-job session on the queue. Subcommand 2 then
                        // announces the control file by size and name, and subcommand 3 announces
                        // the data file, each followed by its bytes.
                        LprCommand(stream, "\u0002" + strQueue + "\n");
                        LprCommand(stream, "\u0002" + control.Length + " cfA" + strJob + strHost + "\n");
                        LprFile(stream, control);
                        LprCommand(stream, "\u0003" + data.Length + " " + strDataName + "\n");
                        LprFile(stream, data);
                    }
                }
                return data.Length;
            }
            catch (Exception ex)
            {
                Logger.Log(ex);
                return 0;
            }
        }

        private static void LprCommand(NetworkStream stream, string strCommand)
        {
            byte[] command = Encoding.ASCII.GetBytes(strCommand);
            stream.Write(command, 0, command.Length);
            LprAcknowledge(stream);
        }

        private static void LprFile(NetworkStream stream, byte[] content)
        {
            stream.Write(content, 0, content.Length);
            // A zero byte after the content marks the end of the file, as RFC 1179 requires.
            stream.WriteByte(0);
            LprAcknowledge(stream);
        }

        private static void LprAcknowledge(NetworkStream stream)
        {
            // ReadByte gives -1 when the connection closes, so a dropped connection is also
            // treated as a refusal.
            int ack = stream.ReadByte();
            if (ack != 0)
            {
                throw new IOException("LPR printer refused the job (acknowledgement " + ack + ")");
            }
        }

        /// <summary>
        /// Writes the file raw to a Windows print queue (winspool.drv).
        /// </summary>
        public static bool SendBySpooler(string strQueueName, string strFilePath)
        {
            IntPtr hPrinter;
            // No handle exists when this fails, so there is nothing to close.
            if (!OpenPrinter(strQueueName, out hPrinter, IntPtr.Zero))
            {
                Logger.Log("SendBySpooler: cannot open queue " + strQueueName, Logger.Severity.Error);
                return false;
            }
            bool bSent = false;
            try
            {
                // The RAW data type hands the bytes to the printer without driver processing.
                DOC_INFO_1 docInfo = new DOC_INFO_1 { pDocName = Path.GetFileName(strFilePath), pDataType = "RAW" };
                if (StartDocPrinter(hPrinter, 1, docInfo))
                {
                    if (StartPagePrinter(hPrinter))
                    {
                        byte[] data = File.ReadAllBytes(strFilePath);
                        int nWritten;
                        // Success needs both a true return and every byte written, so a short
                        // write counts as failure.
                        bSent = WritePrinter(hPrinter, data, data.Length, out nWritten) && nWritten == data.Length;
                        // The page and the document are ended whether or not the write succeeded.
                        EndPagePrinter(hPrinter);
                    }
                    EndDocPrinter(hPrinter);
                }
            }
            finally
            {
                // Runs even when reading the file throws, so the queue handle is released on every
                // path.
                ClosePrinter(hPrinter);
            }
            return bSent;
        }

        /// <summary>
        /// Field order matches the Win32 DOC_INFO_1 structure. pOutputFile stays null, so output is
        /// not redirected to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class DOC_INFO_1
        {
            public string pDocName;
            public string pOutputFile;
            public string pDataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "OpenPrinterW", SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, EntryPoint = "StartDocPrinterW", SetLastError = true)]
        private static extern bool StartDocPrinter(IntPtr hPrinter, int level, [In] DOC_INFO_1 pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);
    }
}
