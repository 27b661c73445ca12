namespace Modbus.DataElements
{
    // === Batch structure for Read operations ===
    /// <summary>
    /// Start and End are 1-based item addresses; Data holds the bytes from the latest read.
    /// </summary>
    public class ReadBatch
    {
        /// <summary>
        /// Data stays null until a read fills it.
        /// </summary>
        public byte[] Data;
        public int ServerAddress = 1;
        public int Start = 1;
        public int End = 1;
        /// <summary>
        /// Defaults to 2, the byte size of one register.
        /// </summary>
        public int ByteCount = 2;
    }
}
