namespace Modbus.DTO
{
    /// <summary>
    /// The base of the stored forms of a ModbusItem, RTUItemDTO and TCPItemDTO. Each subclass
    /// declares the one field it stores, the unit identifier.
    /// </summary>
    public class ModbusItemDTO
    {
    }
}
