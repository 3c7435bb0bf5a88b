/*
 * Parses a host, port, RF channel, UID and node address from the command line and drives a
 * Radiocrafts module through RadiocraftsConfig in a fixed order. It enters config mode by packet,
 * reads the version, resets memory, switches the device type, then writes each RF and identity
 * setting and prints it as read back. After leaving config mode it checks the packet path to the
 * given node and closes the connection. An exception thrown inside the try block ends the run with
 * its message printed.
 */
using System;
using System.Net;
using RadiocraftsConfigLib;

namespace RadiocraftsExample {
    // Usage: dotnet run --project example -- <host> <port> <rf-channel> <uid> <node-address>
    class Program {
        static void Main(string[] args) {
            // Missing or malformed arguments throw here, before the try block, so the catch below
            // does not handle them and the program ends with an unhandled exception.
            IPEndPoint endpoint = new IPEndPoint(IPAddress.Parse(args[0]), int.Parse(args[1]));
            byte rfChannel = byte.Parse(args[2]);
            UInt32 uid = UInt32.Parse(args[3]);
            UInt32 nodeAddress = UInt32.Parse(args[4]);
            try {
                RadiocraftsConfig config = new RadiocraftsConfig(endpoint);
                Console.WriteLine("Connected to {0}", endpoint);
                // If config mode is not entered, the connection is closed and none of the later
                // steps run.
                if (!config.StartConfigModeByPacket(1000)) {
                    Console.WriteLine("StartConfigModeByPacket: false, the module did not enter config mode");
                    config.Close();
                    return;
                }
                Console.WriteLine("StartConfigModeByPacket: true");
                Console.WriteLine("GetPartNumberAndVersions: {0}", config.GetPartNumberAndVersions());
                // The reset comes before every Set call; placed after them, it would restore the
                // defaults over the values just written.
                config.MemoryReset();
                Console.WriteLine("MemoryReset: done");
                // Router is set first and Gateway second, so the module is left in gateway mode
                // and each step's device type is printed.
                config.SetRouterMode();
                Console.WriteLine("SetRouterMode, GetDeviceType: {0}", config.GetDeviceType());
                config.SetGatewayMode();
                Console.WriteLine("SetGatewayMode, GetDeviceType: {0}", config.GetDeviceType());
                config.SetRFChannel(rfChannel);
                Console.WriteLine("RF channel: {0}", config.GetRFChannel());
                config.SetRFPower(5);
                Console.WriteLine("RF power: {0}", config.GetRFPower());
                config.SetRFDataRate(RadiocraftsConfig.RFDataRate.DR_19k);
                Console.WriteLine("RF data rate: {0}", config.GetRFDataRate());
                config.SetProtocolMode(RadiocraftsConfig.ProtocolMode.Packet);
                Console.WriteLine("Protocol mode: {0}", config.GetProtocolMode());
                config.SetLocatorEnable(true);
                Console.WriteLine("Locator enable: {0}", config.GetLocatorEnable());
                config.SetUID(uid);
                Console.WriteLine("UID: 0x{0:X8}", config.GetUID());
                config.SetSID(0x00C0FFEE);
                Console.WriteLine("SID: 0x{0:X8}", config.GetSID());
                config.ExitConfigMode(500);
                Console.WriteLine("ExitConfigMode: done");
                // The path check is sent after config mode is left, in the same way the tests call
                // it without entering config mode.
                Console.WriteLine("VerifyPacketPath to {0}: {1}", nodeAddress, config.VerifyPacketPath(nodeAddress, 1000));
                config.Close();
                Console.WriteLine("Closed");
            } catch (Exception e) {
                Console.WriteLine("Error: {0}", e.Message);
            }
        }
    }
}
