using System;
using System.Net;
using System.Net.Sockets;

namespace RadiocraftsConfigLib.Internal {

    // Lets the library communicate with the module using the IP address (different to the IP address of the module)
    // NOTE: This class is used internally by the library and not part of the public API, and can change at any time.
    internal class RadiocraftsEthernetConnection : IRadiocraftsConnection {

        /// <summary>
        /// The same 100 ms bounds both a single socket read and the whole ReadBytes loop, so one
        /// call never waits much longer than this.
        /// </summary>
        const int TIMEOUT_MS = 100;
        TcpClient tcpClient;

        public RadiocraftsEthernetConnection(IPEndPoint endpoint) {
            // Connect to remote server
            tcpClient = new TcpClient();
            tcpClient.Client.NoDelay = true;  // https://msdn.microsoft.com/en-us/library/system.net.sockets.socket.sendtimeout(v=vs.110).aspx
            tcpClient.ReceiveTimeout = TIMEOUT_MS; // Used by tcpClient.GetStream().Read()
            try {
                tcpClient.Connect(endpoint);
            } catch {
                // The caller gets no object to close, so release the socket here
                tcpClient.Close();
                throw;
            }
        }

        /// <summary>
        /// Returns exactly count bytes, or null if they do not all arrive within TIMEOUT_MS or the
        /// stream read fails with an IOException.
        /// </summary>
        public byte[] ReadBytes(int count) {
            DateTime startTime = DateTime.UtcNow;
            byte[] buffer = new byte[count];
            try {
                int totalBytesRead = 0;
                // The elapsed-time check is made only between reads, so a read that is already
                // blocked can run up to the socket timeout past the deadline.
                while (totalBytesRead < count && (DateTime.UtcNow - startTime).TotalMilliseconds < TIMEOUT_MS) {
                    totalBytesRead += tcpClient.GetStream().Read(buffer, totalBytesRead, count - totalBytesRead);
                }
                // A short read is turned into the same null result as a receive timeout.
                if (totalBytesRead != count) {
                    throw new System.IO.IOException();
                }
                return buffer;
            } catch(System.IO.IOException) {
                return null;
            }
        }

        public void WriteBytes(byte[] data) {
            tcpClient.GetStream().Write(data, 0, data.Length);
        }

        public void Close() {
            tcpClient.Close();
        }
    }
}
