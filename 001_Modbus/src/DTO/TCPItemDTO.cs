/*
 * Adds to ModbusItemDTO a public ServerAddress field whose initial value is 1.
 */
namespace Modbus.DTO
{
    public class TCPItemDTO : ModbusItemDTO
    {
        public int ServerAddress = 1;
    }
}
