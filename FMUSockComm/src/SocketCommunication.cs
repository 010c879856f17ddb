/*
 * Sends raw bytes over TCP to port 9100 at an IPv4 address. It returns whatever the device has
 * replied within a fixed three-second wait, decoded as ASCII. The file overload checks the file
 * and the address, then hands the bytes to the buffer overload. The buffer overload owns the whole
 * socket lifetime: connect, send, wait, drain, shut down and close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FMUSockComm
{
internal class SocketCommunication
    {

        public string Send2Port9100(string ipAddress, string filePath)
        {
            // Returns "" without connecting if the file is missing or the text is not a parseable
            // IP address.
            if (!File.Exists(Path.GetFullPath(filePath)) || !IPAddress.TryParse(ipAddress, out _))
            {
                Trace.TraceError("Either the input file not present or the given ip address is not valid.");
                return "";
            }

            byte[] bytes = File.ReadAllBytes(Path.GetFullPath(filePath));
            return Send2Port9100(ipAddress, ref bytes);


        }
        /// <summary>
        /// Reports failure only through its return value. It returns "" when the socket is not
        /// connected after Connect. When an exception is thrown, it returns "Error" prefixed to any
        /// text decoded so far, which the font code detects by searching for "error".
        /// </summary>
        public string Send2Port9100(string ipAddress, ref byte[] inputBuffer)
        {
            Socket sockClient = null;
            string retMsg = "";
            try
            {
                sockClient = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.IP);
                sockClient.Connect(ipAddress, 9100);
                if (!sockClient.Connected)
                {
                    Trace.TraceError("Socket connection Failure!!!");
                    sockClient.Close();
                    return "";
                }

                if (sockClient.Send(inputBuffer) == 0)
                {
                    Trace.TraceError("Socket connection Failure!!!");
                }

                // Reading happens once, after this pause. The loop stops as soon as Available
                // reaches 0, so data that arrives after that is not collected.
                Thread.Sleep(TimeSpan.FromSeconds(3));
                List<Byte> readBytes = new List<byte>();
                while (sockClient.Available > 0)
                {
                    byte[] recvBytes = new byte[Math.Min(1024, sockClient.Available)];
                    if (sockClient.Receive(recvBytes, recvBytes.Length, SocketFlags.None) > 0)
                        readBytes.AddRange(recvBytes);
                }
                retMsg = Encoding.ASCII.GetString(readBytes.ToArray(), 0, readBytes.Count);

                // Release the socket.  
                sockClient.Shutdown(SocketShutdown.Both);
                sockClient.Close();
            }
            catch (SocketException socketException)
            {
                Trace.TraceError(socketException.Message);
                retMsg = "Error" + retMsg;
            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.Message);
                retMsg = "Error" + retMsg;
            }
            finally
            {
                // Closing again here covers the exception paths where the earlier Close was never
                // reached.
                if (sockClient != null) sockClient.Close();
            }
            return retMsg;
        } // Send2Port9100()
        
        
    }
}
