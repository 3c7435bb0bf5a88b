namespace RadiocraftsConfigLib.Internal {
    // Abstracts away a tcp socket and a serial port
    // NOTE: This class is used internally by the library and not part of the public API, and can change at any time.
    interface IRadiocraftsConnection {

        /// <summary>
        /// Returns exactly count bytes, or null on timeout or failure, rather than a partial array.
        /// </summary>
        byte[] ReadBytes(int count);

        void WriteBytes(byte[] data);

        void Close();
    }
}
