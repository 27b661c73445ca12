namespace Modbus.DTO
{
    /// <summary>
    /// The stored form of a ModbusItem: what TCP and RTU items share. The subclasses add the unit
    /// identifier.
    /// </summary>
    public class ModbusItemDTO
    {
        public int Address = 1;
        public enumModbusType ModbusType;
        public enumModFormat ModFormat;
        public enumModSwap ModSwap = enumModSwap.ByteWord;
        public int BitOffset = -1;
    }
}
