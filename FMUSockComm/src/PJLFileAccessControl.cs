using System.Text;

namespace FMUSockComm
{
    /// <summary>
    /// Tells whether a low-end printer restricts PJL file access, by asking it a PJL file-system
    /// query over port 9100: a printer that refuses the query answers with FILEERROR.
    /// </summary>
    public class PJLFileAccessControl
    {
        private readonly string _ipAddress;
        private readonly SocketCommunication _socket = new SocketCommunication();

        public PJLFileAccessControl(string ipAddress)
        {
            _ipAddress = ipAddress;
        }

        public bool IsEnabled()
        {
            byte[] query = Encoding.ASCII.GetBytes("\u001B%-12345X@PJL\r\n@PJL FSQUERY NAME=\"0:\\\"\r\n\u001B%-12345X");
            string answer = _socket.Send2Port9100(_ipAddress, ref query);
            return answer.ToUpperInvariant().Contains("FILEERROR");
        }
    }
}
