// Stand-in for the radio module and its Ethernet gateway, which these machines lack: a loopback
// TCP server that answers what RadiocraftsConfig sends, with a 128-byte configuration memory.
// It is not the device and knows only the commands that the library uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using RadiocraftsConfigLib;

namespace RadiocraftsStub {
    public class RadioModuleStub {

        public const string VersionText = "STUB-PART,1.00,2.00";
        public const byte DefaultDeviceType = (byte)RadiocraftsConfig.DeviceType.Router;

        public readonly byte[] Memory = new byte[128];
        readonly HashSet<UInt32> nodes;
        readonly TcpListener listener;

        public RadioModuleStub(int port, IEnumerable<UInt32> nodes) {
            this.nodes = new HashSet<UInt32>(nodes);
            listener = new TcpListener(IPAddress.Loopback, port);
            ResetMemory();
        }

        public int Port {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args) {
            RadioModuleStub stub = new RadioModuleStub(int.Parse(args[0]), args.Skip(1).Select(UInt32.Parse));
            stub.Start();
            Console.WriteLine("Radio module stand-in listening on 127.0.0.1:{0}", stub.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop() {
            listener.Stop();
        }

        void ResetMemory() {
            Array.Clear(Memory, 0, Memory.Length);
            Memory[0x0E] = DefaultDeviceType;
            byte[] version = Encoding.ASCII.GetBytes(VersionText);
            version.CopyTo(Memory, 60);
            Memory[60 + version.Length] = 0xFF;  // Followed by zeros
        }

        // Serves one connection after another until stopped
        void Serve() {
            try {
                while (true) {
                    using (TcpClient client = listener.AcceptTcpClient()) {
                        try {
                            Handle(client.GetStream());
                        } catch (IOException) {
                            // Connection lost; wait for the next one
                        }
                    }
                }
            } catch (SocketException) {
                // Listener stopped
            } catch (InvalidOperationException) {
                // Listener stopped
            }
        }

        void Handle(NetworkStream stream) {
            bool configMode = false;
            int command;
            while ((command = stream.ReadByte()) >= 0) {
                if (!configMode) {
                    // Packet mode: the first byte is the packet length
                    byte[] packet = new byte[command];
                    packet[0] = (byte)command;
                    stream.ReadExactly(packet, 1, command - 1);
                    if (packet.Length == 10 && packet[5] == 0xFF && packet[6] == 0x03 && packet[7] == 0x05) {
                        configMode = true;
                        Send(stream, (byte)'>');
                    } else if (packet.Length == 10 && packet[7] == 0x16 && packet[8] == 0x00 && nodes.Contains(BitConverter.ToUInt32(packet, 1))) {
                        // Path event: node address at 5..8, 1 hop, service port 0x02 0x20
                        byte[] response = new byte[23];
                        response[0] = 23;
                        Array.Copy(packet, 1, response, 5, 4);
                        response[11] = 1;
                        response[16] = 0x02;
                        response[17] = 0x20;
                        Send(stream, response);
                    }
                    continue;
                }
                switch ((char)command) {
                    case 'M':
                        Send(stream, (byte)'>');
                        byte[] write = new byte[3];  // Address, value, 0xFF
                        stream.ReadExactly(write, 0, 3);
                        Memory[write[0]] = write[1];
                        Send(stream, (byte)'>');
                        break;
                    case 'Y':
                        Send(stream, Memory[stream.ReadByte()], (byte)'>');
                        break;
                    case '0':
                        Send(stream, Memory);
                        Send(stream, (byte)'>');
                        break;
                    case '@':
                        stream.ReadExactly(new byte[2], 0, 2);  // "TM"
                        ResetMemory();
                        Send(stream, (byte)'>');
                        break;
                    case 'G':
                        Memory[0x0E] = (byte)RadiocraftsConfig.DeviceType.Gateway;
                        Send(stream, (byte)'>');
                        break;
                    case 'R':
                        Memory[0x0E] = (byte)RadiocraftsConfig.DeviceType.Router;
                        Send(stream, (byte)'>');
                        break;
                    case 'X':
                        configMode = false;
                        break;
                }
            }
        }

        static void Send(NetworkStream stream, params byte[] data) {
            stream.Write(data, 0, data.Length);
        }
    }
}
