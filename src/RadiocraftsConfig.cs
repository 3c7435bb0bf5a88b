/*
 * Runs a radio module's configuration mode over one TCP connection, where each command is a few
 * bytes written out and a single '>' byte read back marks success. Configuration mode is entered
 * by sending a 10-byte packet and waiting for a prompt followed by silence, and is left by sending
 * 'X'. The public getters and setters map each setting to one byte, or to four consecutive bytes,
 * of the module's configuration memory. They go through the private memory helpers, which turn a
 * missing reply into null or false, and then throw. Incoming mesh packets are read as a length
 * byte followed by the rest, and path responses are checked field by field.
 */
using System;
using System.Text;
using System.Net;
using RadiocraftsConfigLib.Internal;

namespace RadiocraftsConfigLib {
    public class RadiocraftsConfig {

        /// <summary>
        /// Every command writes and then reads through this one connection, and nothing tags a
        /// reply with its request. A byte that arrives after a read has timed out is taken by
        /// whichever call reads next.
        /// </summary>
        private IRadiocraftsConnection connection = null;

        /// <summary>
        /// The connection opens here. If the TCP connect fails, the exception passes out and the
        /// socket is already closed, so there is nothing to Close.
        /// </summary>
        public RadiocraftsConfig(IPEndPoint endpoint) {
            // Connect to remote server
            connection = new RadiocraftsEthernetConnection(endpoint);
        }

        /// <summary>
        /// Returns true only when WaitForPromt sees a '&gt;' followed by a read that times out.
        /// With the connection's read timeout of about 100 ms, timeoutMs must leave room for the
        /// prompt and at least one more read. The first byte, 0x0A, is the packet's total length
        /// including itself, the same framing that ReceiveTinyMeshPacket expects.
        /// </summary>
        public bool StartConfigModeByPacket(int timeoutMs) {
            byte[] configPacket = new byte[]{  // Most significant byte first
                0x0A,  // Length
                0x00, 0x00, 0x00, 0x00,  // Target address (broadcast address)
                0xFF, 0x03, 0x05, 0x00, 0x00  // No router. 0x0503 = configuration service port.
                };
            connection.WriteBytes(configPacket);
            return WaitForPromt(timeoutMs);
        }

        /// <summary>
        /// Each pass reads one byte and waits about 100 ms. promptSeen records whether the previous
        /// read returned '&gt;'. Example: 'a', '&gt;', then silence reads as 'a' (false), '&gt;'
        /// (true), then null, which returns true; 'a', '&gt;', 'b' clears the flag on 'b'. The
        /// deadline is checked only between reads, so the call can run past timeoutMs by up to one
        /// read timeout.
        /// </summary>
        public bool WaitForPromt(int timeoutMs) {
            DateTime startTime = DateTime.UtcNow;
            bool promptSeen = false;
            // Look for a prompt that is followed by silence, and discard all earlier received characters
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs) {
                byte[] data = connection.ReadBytes(1);
                if (data == null) {
                    if (promptSeen) {
                        return true; // Radio is now in config mode
                    }
                }
                promptSeen = (data != null && data[0] == '>');
            }
            return false;
        }

        /// <summary>
        /// The result is thrown away. The call only waits for one packet, or for timeoutMs of
        /// silence, after 'X' is sent, and consumes that packet.
        /// </summary>
        public void ExitConfigMode(int timeoutMs) {
            connection.WriteBytes(new byte[1] { (byte)'X' });
            ReceiveTinyMeshPacket(timeoutMs); // Timing? There is no good response.
        }

        /// <summary>
        /// Success is one '&gt;' byte read within about 100 ms. Unlike WaitForPromt, this does not
        /// wait for silence, so any bytes after the prompt stay unread.
        /// </summary>
        public void MemoryReset() {
            connection.WriteBytes(new byte[] { (byte)'@', (byte)'T', (byte)'M' });
            if (!ReadPromt()) {
                throw new Exception("Could not reset Radiocrafts configuration memory!");
            }
        }

        public void SetGatewayMode() {
            connection.WriteBytes(new byte[] { (byte)'G' });
            if (!ReadPromt()) {
                throw new Exception("Could not configure Radiocrafts module as gateway!");
            }
        }

        public void SetRouterMode() {
            connection.WriteBytes(new byte[] { (byte)'R' });
            if (!ReadPromt()) {
                throw new Exception("Could not configure Radiocrafts module as router!");
            }
        }

        /// <summary>
        /// Parses the 21 bytes at offset 60 of the 128-byte memory image as Latin-1 text. Trailing
        /// zeros are trimmed first and then trailing 0xFF characters. Exactly three comma-separated
        /// fields are required, and they are not trimmed: 'A, B, C' gives 'A', ' B' and ' C'.
        /// </summary>
        public RadiocraftsVersion GetPartNumberAndVersions() {
            // Get whole config memory in one go
            byte[] cm = GetConfigurationMemory();
            if(cm == null) {
                throw new Exception("Could not read Radiocrafts configuration memory!");
            }
            // RCAA "STD" TL, 5.03, 0.51
            string s = Encoding.GetEncoding("Latin1").GetString(cm, 60, 21).TrimEnd(new char[] { '\0' }).TrimEnd(new char[] { (char)0xFF });  // Trailing 0xFF followed by zero
            string[] token = s.Split(new char[] { ',' });
            if (token.Length != 3) {
                throw new Exception("Could not parse Radiocrafts version string!");
            }
            return new RadiocraftsVersion(token[0], token[1], token[2]);
        }

        /// <summary>
        /// Each setter writes one byte through WriteConfigurationMemory, and each getter reads it
        /// back through ReadConfigurationMemory. Values pass through without a range check, and any
        /// failed exchange becomes an exception.
        /// </summary>
        public void SetRFChannel(byte value) {
            if(!WriteConfigurationMemory(0x00, value)) {
                throw new Exception("Could not set RF Channel in Radiocrafts configuration memory!");
            }
        }
        public byte GetRFChannel() {
            byte? result = ReadConfigurationMemory(0x00);
            if (result.HasValue) {
                return result.Value;
            }
            throw new Exception("Could not read RF Channel from Radiocrafts configuration memory!");
        }

        public void SetRFPower(byte value) {
            if (!WriteConfigurationMemory(0x01, value)) {
                throw new Exception("Could not set RF Power in Radiocrafts configuration memory!");
            }
        }
        public byte GetRFPower() {
            byte? result = ReadConfigurationMemory(0x01);
            if (result.HasValue) {
                return result.Value;
            }
            throw new Exception("Could not read RF Power from Radiocrafts configuration memory!");
        }

        /// <summary>
        /// Members are the raw bytes stored at configuration address 0x02.
        /// </summary>
        public enum RFDataRate : byte {
            DR_1k2 = 0x01,
            DR_4k8 = 0x02,
            DR_19k = 0x03,
            DR_32k768 = 0x04,
            DR_76k8 = 0x05,
            DR_100k = 0x06,
        }

        public void SetRFDataRate(RFDataRate value) {
            if (!WriteConfigurationMemory(0x02, (byte)value)) {
                throw new Exception("Could not set RF Data Rate in Radiocrafts configuration memory!");
            }
        }
        /// <summary>
        /// The cast is not checked, so a stored byte outside the listed values comes back as an
        /// unnamed RFDataRate rather than an error.
        /// </summary>
        public RFDataRate GetRFDataRate() {
            byte? result = ReadConfigurationMemory(0x02);
            if (result.HasValue) {
                return (RFDataRate)result.Value;
            }
            throw new Exception("Could not read RF Data Rate from Radiocrafts configuration memory!");
        }

        public enum ProtocolMode : byte {  // MESH_PROTOCOL
            Packet = 0x00,
            Transparent = 0x01,
        }

        public void SetProtocolMode(ProtocolMode value) {
            if (!WriteConfigurationMemory(0x03, (byte)value)) {
                throw new Exception("Could not set Protocol Mode in Radiocrafts configuration memory!");
            }
        }
        public ProtocolMode GetProtocolMode() {
            byte? result = ReadConfigurationMemory(0x03);
            if (result.HasValue) {
                return (ProtocolMode)result.Value;
            }
            throw new Exception("Could not read Protocol Mode from Radiocrafts configuration memory!");
        }

        /// <summary>
        /// Each member is a distinct single bit, so several can be combined with bitwise OR into
        /// one byte.
        /// </summary>
        public enum UARTFlowControl : byte {
            CTS = 0x01,  // CTS flowcontrol  // Wrongly documented on page 35 (CTS is NOT enabled by default)
            RTS = 0x02,  // RTS flowcontrol
            RXTX = 0x04, // RX / TX flowcontrol
            XonXoff = 0x08, // XON/XOFF flow for packet mode
            AckNak = 0x10, // Acknowledge acknowledge for packet mode
            WaitForAck = 0x20, // Auto wait for ACK for transparent mode
        }

        public enum DeviceType : byte {
            Gateway = 0x01,
            Router = 0x02,
        }

        /// <summary>
        /// Reads address 0x0E and casts the byte without checking, like the other enum getters.
        /// </summary>
        public DeviceType GetDeviceType() {
            byte? result = ReadConfigurationMemory(0x0E);
            if (result.HasValue) {
                return (DeviceType)result.Value;
            }
            throw new Exception("Could not read Device Type from Radiocrafts configuration memory!");
        }

        /// <summary>
        /// Stores 1 or 0 at address 0x2C. GetLocatorEnable treats any nonzero byte as true, so a
        /// stored 2 also reads as enabled.
        /// </summary>
        public void SetLocatorEnable(bool value) {
            if (!WriteConfigurationMemory(0x2C, value ? (byte)1 : (byte)0)) {
                throw new Exception("Could not set Locator Enable in Radiocrafts configuration memory!");
            }
        }
        public bool GetLocatorEnable() {
            byte? result = ReadConfigurationMemory(0x2C);
            if (result.HasValue) {
                return (result.Value != 0);
            }
            throw new Exception("Could not read Locator Enable from Radiocrafts configuration memory!");
        }

        /// <summary>
        /// Writes the value least significant byte first to 0x2D through 0x30, using one full
        /// exchange per byte; 0x12345678 becomes 0x78, 0x56, 0x34, 0x12. A failure part way throws
        /// after the earlier bytes are already stored.
        /// </summary>
        public void SetUID(UInt32 value) {
            if (!WriteConfigurationMemory(0x2D, (byte)(value & 0xFF))) {
                throw new Exception("Could not set UID0 in Radiocrafts configuration memory!");
            }
            if (!WriteConfigurationMemory(0x2E, (byte)((value >> 8) & 0xFF))) {
                throw new Exception("Could not set UID1 in Radiocrafts configuration memory!");
            }
            if (!WriteConfigurationMemory(0x2F, (byte)((value >> 16) & 0xFF))) {
                throw new Exception("Could not set UID2 in Radiocrafts configuration memory!");
            }
            if (!WriteConfigurationMemory(0x30, (byte)((value >> 24) & 0xFF))) {
                throw new Exception("Could not set UID3 in Radiocrafts configuration memory!");
            }
        }
        /// <summary>
        /// Rebuilds the value in the byte order SetUID uses. The shifted bytes never overlap, so
        /// adding them gives the same result as OR-ing them.
        /// </summary>
        public UInt32 GetUID() {
            UInt32 result = 0;
            byte? value;
            value = ReadConfigurationMemory(0x2D);
            if (value.HasValue) {
                result += (UInt32)value;
            } else {
                throw new Exception("Could not read UID0 from Radiocrafts configuration memory!");
            }
            value = ReadConfigurationMemory(0x2E);
            if (value.HasValue) {
                result += (UInt32)value << 8;
            } else {
                throw new Exception("Could not read UID1 from Radiocrafts configuration memory!");
            }
            value = ReadConfigurationMemory(0x2F);
            if (value.HasValue) {
                result += (UInt32)value << 16;
            } else {
                throw new Exception("Could not read UID2 from Radiocrafts configuration memory!");
            }
            value = ReadConfigurationMemory(0x30);
            if (value.HasValue) {
                result += (UInt32)value << 24;
            } else {
                throw new Exception("Could not read UID3 from Radiocrafts configuration memory!");
            }
            return result;
        }

        /// <summary>
        /// Same byte order and partial-write behaviour as SetUID, at addresses 0x31 through 0x34.
        /// </summary>
        public void SetSID(UInt32 value) {
            if (!WriteConfigurationMemory(0x31, (byte)(value & 0xFF))) {
                throw new Exception("Could not set SID0 in Radiocrafts configuration memory!");
            }
            if (!WriteConfigurationMemory(0x32, (byte)((value >> 8) & 0xFF))) {
                throw new Exception("Could not set SID1 in Radiocrafts configuration memory!");
            }
            if (!WriteConfigurationMemory(0x33, (byte)((value >> 16) & 0xFF))) {
                throw new Exception("Could not set SID2 in Radiocrafts configuration memory!");
            }
            if (!WriteConfigurationMemory(0x34, (byte)((value >> 24) & 0xFF))) {
                throw new Exception("Could not set SID3 in Radiocrafts configuration memory!");
            }
        }
        public UInt32 GetSID() {
            UInt32 result = 0;
            byte? value;
            value = ReadConfigurationMemory(0x31);
            if (value.HasValue) {
                result += (UInt32)value;
            } else {
                throw new Exception("Could not read SID0 from Radiocrafts configuration memory!");
            }
            value = ReadConfigurationMemory(0x32);
            if (value.HasValue) {
                result += (UInt32)value << 8;
            } else {
                throw new Exception("Could not read SID1 from Radiocrafts configuration memory!");
            }
            value = ReadConfigurationMemory(0x33);
            if (value.HasValue) {
                result += (UInt32)value << 16;
            } else {
                throw new Exception("Could not read SID2 from Radiocrafts configuration memory!");
            }
            value = ReadConfigurationMemory(0x34);
            if (value.HasValue) {
                result += (UInt32)value << 24;
            } else {
                throw new Exception("Could not read SID3 from Radiocrafts configuration memory!");
            }
            return result;
        }

        /// <summary>
        /// Takes only the first packet that arrives within timeoutMs, so an unrelated packet
        /// arriving first gives false. IsPathResponse guarantees at least 18 bytes, which keeps
        /// indexes 5 to 11 in range. Bytes 5 to 8 must echo the address least significant byte
        /// first, byte 11 must be 1, and the length byte must be 23.
        /// </summary>
        public bool VerifyPacketPath(UInt32 address, int timeoutMs) {
            SendGetPacketPathCommand(address);
            byte[] response = ReceiveTinyMeshPacket(timeoutMs);
            // Check validity of response:
            if (!IsPathResponse(response)) {
                return false;
            }
            if (response[5] != (byte)((address >> 0) & 0xFF)) {
                return false;
            }
            if (response[6] != (byte)((address >> 8) & 0xFF)) {
                return false;
            }
            if (response[7] != (byte)((address >> 16) & 0xFF)) {
                return false;
            }
            if (response[8] != (byte)((address >> 24) & 0xFF)) {
                return false;
            }
            if (response[11] != 1) {
                return false;
            }
            if (response[0] != 23) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The connection is set only in the constructor, so after Close a new instance is needed.
        /// </summary>
        public void Close() {
            connection.Close();
        }

        // === Internal functions ===

        bool ReadPromt() {
            // Reads exactly one byte. A timeout or any byte other than '>' gives false, and that
            // other byte is consumed.
            byte[] data = connection.ReadBytes(1);
            return (data != null && data[0] == '>');
        }

        /// <summary>
        /// Each call is a complete exchange: 'M' must be answered by '&gt;', then the address, the
        /// value and 0xFF are sent, and a second '&gt;' confirms the write. If the first prompt is
        /// missing, nothing more is sent.
        /// </summary>
        bool WriteConfigurationMemory(byte address, byte value) {
            // Check if config memory is exposed
            connection.WriteBytes(new byte[] { (byte)'M' });
            if (!ReadPromt()) {
                return false; // Module data port is someone else
            }
            // Write to config memory
            connection.WriteBytes(new byte[] { address, value, 0xFF });
            return ReadPromt();
        }

        /// <summary>
        /// Expects one data byte and then '&gt;'. A timeout on either read gives null. The data
        /// byte is read before the prompt is checked, so a stored value equal to '&gt;' is still
        /// returned as data.
        /// </summary>
        byte? ReadConfigurationMemory(byte address) {
            // Read from config memory
            connection.WriteBytes(new byte[] { (byte)'Y', address });
            byte[] data = connection.ReadBytes(1);
            if (data == null) {
                return null;
            }
            if (!ReadPromt()) {
                return null;
            }
            return data[0];
        }

        /// <summary>
        /// If the 128-byte read times out, ReadBytes returns null. The method then returns null
        /// even when the following prompt is seen.
        /// </summary>
        byte[] GetConfigurationMemory() {
            // Read whole configuration memory
            connection.WriteBytes(new byte[] { (byte)'0' });
            byte[] configrationMemory = connection.ReadBytes(128);
            if (ReadPromt()) {
                return configrationMemory;
            }
            return null;
        }

        /// <summary>
        /// Builds a 10-byte frame whose first byte is its total length, with the target address
        /// least significant byte first. VerifyPacketPath expects the address echoed back in the
        /// same order.
        /// </summary>
        void SendGetPacketPathCommand(UInt32 address) {
            // Target address:
            byte[] packet = new byte[]{
                10, // Length
                (byte)((address >>  0) & 0xFF),
                (byte)((address >>  8) & 0xFF),
                (byte)((address >> 16) & 0xFF),
                (byte)((address >> 24) & 0xFF),
                0x00, // Protocol Selection (always 0x00)
                0x03, // Router Type Net and Subnet (0x03 allowed for routers)
                0x16, // Service Port LSB (Get packet path)
                0x00, // Service Port MSB
                0x00, // Service Qualification (unspecified)
            };
            connection.WriteBytes(packet);
        }

        /// <summary>
        /// Polls one-byte reads until a length byte arrives or timeoutMs passes, then reads the
        /// remaining length minus one bytes in a single read. For a length byte of 23, 22 more
        /// bytes are read and a 23-byte array is returned. A length of 0 gives null, and a length
        /// of 1 returns only that byte. If the rest does not arrive within one read timeout, null
        /// is returned and the bytes already read are lost.
        /// </summary>
        byte[] ReceiveTinyMeshPacket(int timeoutMs) {
            DateTime startTime = DateTime.UtcNow;
            byte[] dataLength = null;
            while ((DateTime.UtcNow - startTime).TotalMilliseconds < timeoutMs) {
                dataLength = connection.ReadBytes(1);
                if (dataLength != null) {
                    break;
                }
            }
            if (dataLength == null || dataLength[0] < 1) {
                return null;
            }
            byte[] packet = connection.ReadBytes(dataLength[0] - 1);
            if (packet == null) {
                return null;
            }
            // The one-byte buffer grows to the full packet size, keeping the length at index 0,
            // and the payload is copied in after it.
            Array.Resize(ref dataLength, dataLength[0]);
            Array.Copy(packet, 0, dataLength, 1, dataLength[0] - 1);
            return dataLength;  // Contains both length and packet
        }

        bool IsResetPacket(byte[] packet) {
            if (packet == null) {  // NULL pointer
                return false;
            }
            if (packet.Length != packet[0]) { // Length is correct
                return false;
            }
            if (packet.Length <= 17) { // Long enough to hold the service port
                return false;
            }
            if (packet[16] != 2) { // Service port MSB: 0x02
                return false;
            }
            if (packet[17] != 8) { // Service port LSB: 0x08
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike IsResetPacket, this does not compare the length byte with the array length. For
        /// arrays built by ReceiveTinyMeshPacket the two always match.
        /// </summary>
        bool IsPathResponse(byte[] packet) {
            return (packet != null && packet.Length > 17 && packet[16] == 2 && packet[17] == 32);
        }

        /// <summary>
        /// Holds the three fields parsed by GetPartNumberAndVersions, including any leading spaces
        /// from the split. Fields 'A', ' B' and ' C' format as 'A (HW:  B, SW:  C)'.
        /// </summary>
        public class RadiocraftsVersion {
            public readonly string PartNumber;
            public readonly string HWRevision;
            public readonly string SWRevision;

            public RadiocraftsVersion(string partNumber, string hwRevision, string swRevision) {
                PartNumber = partNumber;
                HWRevision = hwRevision;
                SWRevision = swRevision;
            }

            public override string ToString() {
                return String.Format("{0} (HW: {1}, SW: {2})", PartNumber, HWRevision, SWRevision);
            }
        }

    }
}
