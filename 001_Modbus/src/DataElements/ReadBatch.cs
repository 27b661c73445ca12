namespace Modbus.DataElements
{
    /// <summary>
    /// Start and End are 1-based item addresses; Data holds the bytes from the latest read.
    /// </summary>
    public class ReadBatch
    {
        public byte[] Data;
        public int ServerAddress;
        public int Start;
        public int End;
        public int ByteCount;
    }
}
