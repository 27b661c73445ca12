// Replacement for the FluentModbus package, written for this program (the package is not served
// here). Modbus RTU: unit id, PDU and CRC-16 over a serial port.
using System;
using System.IO;
using System.IO.Ports;

namespace FluentModbus
{
    public class ModbusRtuClient : ModbusClient
    {
        private SerialPort port;

        public int BaudRate { get; set; } = 9600;

        /// <summary>
        /// Even parity, the Modbus RTU default.
        /// </summary>
        public Parity Parity { get; set; } = Parity.Even;

        public StopBits StopBits { get; set; } = StopBits.One;

        /// <summary>
        /// Opens the port with 8 data bits and the settings above; an open port is closed first.
        /// </summary>
        public void Connect(string port)
        {
            Close();
            this.port = new SerialPort(port, BaudRate, Parity, 8, StopBits) { ReadTimeout = Timeout, WriteTimeout = Timeout };
            this.port.Open();
        }

        public void Close()
        {
            port?.Close();
            port = null;
        }

        /// <summary>
        /// Sends unit id, PDU and CRC, then reads the reply. Its length follows from the function
        /// code: an exception carries one code byte, a read its byte count and data, a write an
        /// echo of address and value.
        /// </summary>
        protected override byte[] Transfer(byte unit, byte[] pdu)
        {
            if (port == null) throw new InvalidOperationException("Modbus RTU client is not connected");
            byte[] frame = new byte[pdu.Length + 3];
            frame[0] = unit;
            pdu.CopyTo(frame, 1);
            ushort crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte)crc;
            frame[frame.Length - 1] = (byte)(crc >> 8);
            // Bytes left over from an earlier reply that timed out would shift this one.
            port.DiscardInBuffer();
            port.Write(frame, 0, frame.Length);

            byte[] head = ReadExactly(port.BaseStream, 3);
            int rest = (head[1] & 0x80) != 0 ? 0 : head[1] <= 4 ? head[2] : 3;
            byte[] reply = new byte[3 + rest + 2];
            head.CopyTo(reply, 0);
            ReadExactly(port.BaseStream, rest + 2).CopyTo(reply, 3);
            if (head[0] != unit)
                throw new InvalidDataException($"Modbus RTU reply from unit {head[0]}, {unit} was asked");
            crc = Crc(reply, reply.Length - 2);
            if (reply[reply.Length - 2] != (byte)crc || reply[reply.Length - 1] != (byte)(crc >> 8))
                throw new InvalidDataException("Modbus RTU reply has a wrong CRC");
            byte[] replyPdu = new byte[reply.Length - 3];
            Array.Copy(reply, 1, replyPdu, 0, replyPdu.Length);
            return replyPdu;
        }

        /// <summary>
        /// CRC-16/Modbus: polynomial 0xA001 (reflected), start value 0xFFFF; sent low byte first.
        /// </summary>
        private static ushort Crc(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
