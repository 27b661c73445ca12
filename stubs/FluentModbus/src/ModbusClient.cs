// Replacement for the FluentModbus package, written for this program (the package is not served
// here). Only the members the Modbus library calls. This file holds what TCP and RTU share: the
// request PDUs, the check of the reply and the decoding of its data.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace FluentModbus
{
    /// <summary>
    /// A Modbus client. Subclasses only carry a request PDU (function code and data) to a unit and
    /// bring back the reply PDU; one request is in flight at a time.
    /// </summary>
    public abstract class ModbusClient
    {
        private readonly object transfer = new object();

        /// <summary>
        /// Timeout of every reply, in milliseconds.
        /// </summary>
        protected const int Timeout = 1000;

        /// <summary>
        /// Carries a request PDU to the unit and returns the reply PDU without its framing.
        /// </summary>
        protected abstract byte[] Transfer(byte unit, byte[] pdu);

        /// <summary>
        /// Sends one request. A reply with the function code's top bit set is a Modbus exception
        /// and throws, naming the exception code.
        /// </summary>
        private byte[] Request(int unit, byte function, int address, int value)
        {
            byte[] pdu = { function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
            byte[] reply;
            lock (transfer) reply = Transfer((byte)unit, pdu);
            if (reply[0] == (function | 0x80))
                throw new InvalidOperationException($"Modbus exception code {reply[1]} ({ExceptionName(reply[1])}) for function code {function}");
            if (reply[0] != function)
                throw new InvalidDataException($"Modbus reply has function code {reply[0]}, {function} was sent");
            return reply;
        }

        private static string ExceptionName(byte code)
        {
            switch (code)
            {
                case 1: return "illegal function";
                case 2: return "illegal data address";
                case 3: return "illegal data value";
                case 4: return "server device failure";
                default: return "unknown";
            }
        }

        /// <summary>
        /// The data bytes of a read reply: the byte count in reply[1] and the bytes after it.
        /// </summary>
        private byte[] Read(int unit, byte function, int start, int quantity)
        {
            byte[] reply = Request(unit, function, start, quantity);
            byte[] data = new byte[reply[1]];
            Array.Copy(reply, 2, data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// Function code 1. Returns the packed bits as sent, eight per byte, lowest address first.
        /// </summary>
        public byte[] ReadCoils(int unitIdentifier, int startingAddress, int quantity)
        {
            return Read(unitIdentifier, 1, startingAddress, quantity);
        }

        /// <summary>
        /// Function code 2, packed like ReadCoils.
        /// </summary>
        public byte[] ReadDiscreteInputs(int unitIdentifier, int startingAddress, int quantity)
        {
            return Read(unitIdentifier, 2, startingAddress, quantity);
        }

        /// <summary>
        /// Function code 3. The count is in elements of T, so with T = byte it is in bytes
        /// (count/2 registers); the register bytes come back in the order the server sent them.
        /// </summary>
        public T[] ReadHoldingRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : struct
        {
            return Registers<T>(unitIdentifier, 3, startingAddress, count);
        }

        /// <summary>
        /// Function code 4, counted like ReadHoldingRegisters.
        /// </summary>
        public T[] ReadInputRegisters<T>(int unitIdentifier, int startingAddress, int count) where T : struct
        {
            return Registers<T>(unitIdentifier, 4, startingAddress, count);
        }

        private T[] Registers<T>(int unit, byte function, int start, int count) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] data = Read(unit, function, start, (count * size + 1) / 2);
            T[] values = new T[data.Length / size];
            Buffer.BlockCopy(data, 0, values, 0, values.Length * size);
            return values;
        }

        /// <summary>
        /// Function code 5: on is sent as 0xFF00, off as 0x0000.
        /// </summary>
        public Task WriteSingleCoilAsync(int unitIdentifier, int registerAddress, bool value)
        {
            return Task.Run(() => Request(unitIdentifier, 5, registerAddress, value ? 0xFF00 : 0));
        }

        /// <summary>
        /// Function code 6: the two bytes are sent in the given order, value[0] as the high byte.
        /// </summary>
        public Task WriteSingleRegisterAsync(int unitIdentifier, int registerAddress, byte[] value)
        {
            return Task.Run(() => Request(unitIdentifier, 6, registerAddress, value[0] << 8 | value[1]));
        }

        /// <summary>
        /// Reads exactly count bytes; a stream that ends first means the connection closed.
        /// </summary>
        protected static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int done = 0; done < count;)
            {
                int n = stream.Read(buffer, done, count - done);
                if (n == 0) throw new EndOfStreamException("Modbus connection closed");
                done += n;
            }
            return buffer;
        }
    }
}
