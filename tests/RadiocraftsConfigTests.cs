/*
 * Tests RadiocraftsConfig against two kinds of peer. For each test, JobTests starts a
 * RadioModuleStub on a port the OS picks, registers one known node, connects a RadiocraftsConfig
 * to it and closes both in Dispose. Most of its tests enter config mode first, then check library
 * results or the stub's Memory bytes directly. ReplyRuleTests accepts the library's connection on
 * a bare listener and writes a prepared reply, covering replies the stub never sends.
 */
using System;
using System.Net;
using System.Net.Sockets;
using RadiocraftsConfigLib;
using RadiocraftsStub;
using Xunit;

namespace RadiocraftsConfigTests {
    // Each job through the public RadiocraftsConfig against the radio module stand-in
    public class JobTests : IDisposable {
        const UInt32 KnownNode = 1234;
        readonly RadioModuleStub stub;
        readonly RadiocraftsConfig config;

        public JobTests() {
            // Port 0 lets the OS choose a free port. Start must run before stub.Port is read,
            // because the chosen port is only known once the listener is bound.
            stub = new RadioModuleStub(0, new UInt32[] { KnownNode });
            stub.Start();
            config = new RadiocraftsConfig(new IPEndPoint(IPAddress.Loopback, stub.Port));
        }

        /// <summary>
        /// xUnit calls this after each test. The client side is closed before the stub's listener
        /// is stopped.
        /// </summary>
        public void Dispose() {
            config.Close();
            stub.Stop();
        }

        [Fact]
        public void StartConfigModeByPacket_EntersConfigMode() {
            Assert.True(config.StartConfigModeByPacket(1000));
        }

        [Fact]
        public void ExitConfigMode_SettingsCanNoLongerBeReadOrWritten() {
            Assert.True(config.StartConfigModeByPacket(1000));
            config.ExitConfigMode(300);
            // Out of config mode, the stub reads each command byte as a packet length and sends no
            // prompt, so both the read and the write fail with these messages.
            Exception e = Assert.Throws<Exception>(() => config.GetRFChannel());
            Assert.Equal("Could not read RF Channel from Radiocrafts configuration memory!", e.Message);
            e = Assert.Throws<Exception>(() => config.SetRFChannel(3));
            Assert.Equal("Could not set RF Channel in Radiocrafts configuration memory!", e.Message);
        }

        [Fact]
        public void MemoryReset_RestoresDefaults() {
            Assert.True(config.StartConfigModeByPacket(1000));
            config.SetRFChannel(9);
            config.MemoryReset();
            // The stub's reset clears its whole memory before restoring its defaults, so the
            // channel written as 9 reads back as 0.
            Assert.Equal(0, config.GetRFChannel());
        }

        [Fact]
        public void GatewayAndRouterMode_ReadBackAsDeviceType() {
            Assert.True(config.StartConfigModeByPacket(1000));
            config.SetGatewayMode();
            Assert.Equal(RadiocraftsConfig.DeviceType.Gateway, config.GetDeviceType());
            config.SetRouterMode();
            Assert.Equal(RadiocraftsConfig.DeviceType.Router, config.GetDeviceType());
        }

        [Fact]
        public void GetPartNumberAndVersions_SplitsVersionText() {
            Assert.True(config.StartConfigModeByPacket(1000));
            RadiocraftsConfig.RadiocraftsVersion version = config.GetPartNumberAndVersions();
            // The stub stores "STUB-PART,1.00,2.00" at memory offset 60. The three comma-separated
            // fields become part number, hardware revision and software revision, in that order.
            Assert.Equal("STUB-PART", version.PartNumber);
            Assert.Equal("1.00", version.HWRevision);
            Assert.Equal("2.00", version.SWRevision);
            Assert.Equal("STUB-PART (HW: 1.00, SW: 2.00)", version.ToString());
        }

        [Fact]
        public void Settings_RoundTrip() {
            Assert.True(config.StartConfigModeByPacket(1000));
            config.SetRFChannel(7);
            config.SetRFPower(4);
            config.SetRFDataRate(RadiocraftsConfig.RFDataRate.DR_76k8);
            config.SetProtocolMode(RadiocraftsConfig.ProtocolMode.Transparent);
            config.SetLocatorEnable(true);
            Assert.Equal(7, config.GetRFChannel());
            Assert.Equal(4, config.GetRFPower());
            Assert.Equal(RadiocraftsConfig.RFDataRate.DR_76k8, config.GetRFDataRate());
            Assert.Equal(RadiocraftsConfig.ProtocolMode.Transparent, config.GetProtocolMode());
            Assert.True(config.GetLocatorEnable());
        }

        [Fact]
        public void UidAndSid_AreStoredLittleEndian() {
            Assert.True(config.StartConfigModeByPacket(1000));
            config.SetUID(0x12345678);
            config.SetSID(0xA1B2C3D4);
            // C# ranges exclude their end, so 0x2D..0x31 covers the four UID bytes 0x2D to 0x30,
            // and the SID follows at 0x31 to 0x34. Least significant byte comes first: 0x12345678
            // is stored as 78 56 34 12.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, stub.Memory[0x2D..0x31]);
            Assert.Equal(new byte[] { 0xD4, 0xC3, 0xB2, 0xA1 }, stub.Memory[0x31..0x35]);
            Assert.Equal(0x12345678u, config.GetUID());
            Assert.Equal(0xA1B2C3D4u, config.GetSID());
        }

        [Fact]
        public void VerifyPacketPath_TrueOnlyForKnownNode() {
            // No config mode is needed here. The stub answers a path request only when the address
            // it carries is a known node; for 99 it stays silent, so the call returns false once
            // 300 has passed.
            Assert.True(config.VerifyPacketPath(KnownNode, 1000));
            Assert.False(config.VerifyPacketPath(99, 300));
        }

        [Fact]
        public void GetPartNumberAndVersions_ThrowsWhenNotThreeFields() {
            Assert.True(config.StartConfigModeByPacket(1000));
            // Offset 69 is 60 + 9, the comma right after "STUB-PART". Replacing it with a space
            // leaves only two comma-separated fields, which the library rejects.
            stub.Memory[69] = (byte)' ';  // "STUB-PART 1.00,2.00"
            Exception e = Assert.Throws<Exception>(() => config.GetPartNumberAndVersions());
            Assert.Equal("Could not parse Radiocrafts version string!", e.Message);
        }
    }

    // Replies that the stand-in never sends, from a bare loopback listener
    public class ReplyRuleTests {
        /// <summary>
        /// The connection waits in the listener's backlog until AcceptTcpClient takes it. The
        /// listener is stopped after that single accept, and the reply is written before the test
        /// calls the library, so its bytes are already waiting. The caller owns peer and must
        /// dispose it.
        /// </summary>
        static RadiocraftsConfig ConnectAndReply(byte[] reply, out TcpClient peer) {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            RadiocraftsConfig config = new RadiocraftsConfig((IPEndPoint)listener.LocalEndpoint);
            peer = listener.AcceptTcpClient();
            listener.Stop();
            peer.GetStream().Write(reply, 0, reply.Length);
            return config;
        }

        [Fact]
        public void WaitForPromt_IsFalseWhenPromptIsFollowedByMoreBytes() {
            // A '>' prompt followed by an extra 'A' byte must not count as a prompt.
            RadiocraftsConfig config = ConnectAndReply(new byte[] { (byte)'>', (byte)'A' }, out TcpClient peer);
            using (peer) {
                Assert.False(config.WaitForPromt(500));
                // The library side is closed before the using block disposes the peer.
                config.Close();
            }
        }

        [Fact]
        public void VerifyPacketPath_IsFalseForMoreThanOneHop() {
            // Laid out like the stub's path reply: length 23 in byte 0, address at bytes 5 to 8,
            // hop count at 11 and 0x02 0x20 at 16 and 17. Only the hop count of 2 differs from
            // what the stub would send, and that alone makes the result false.
            byte[] pathEvent = new byte[23];
            pathEvent[0] = 23;
            pathEvent[5] = 7;  // Address 7, little-endian
            pathEvent[11] = 2;  // Hops
            pathEvent[16] = 0x02;
            pathEvent[17] = 0x20;
            RadiocraftsConfig config = ConnectAndReply(pathEvent, out TcpClient peer);
            using (peer) {
                Assert.False(config.VerifyPacketPath(7, 500));
                config.Close();
            }
        }
    }
}
