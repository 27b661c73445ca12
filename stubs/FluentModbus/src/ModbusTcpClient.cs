// Replacement for the FluentModbus package, written for this program (the package is not served
// here). Modbus TCP: each PDU travels behind an MBAP header over one TCP connection.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FluentModbus
{
    public class ModbusTcpClient : ModbusClient
    {
        private TcpClient client;
        private NetworkStream stream;
        private ushort transactionId;

        /// <summary>
        /// Connects to the endpoint's address and port; an open connection is closed first.
        /// </summary>
        public void Connect(IPEndPoint remoteEndpoint)
        {
            Disconnect();
            client = new TcpClient(remoteEndpoint.AddressFamily);
            client.Connect(remoteEndpoint);
            stream = client.GetStream();
            stream.ReadTimeout = Timeout;
            stream.WriteTimeout = Timeout;
        }

        public void Disconnect()
        {
            client?.Close();
            client = null;
            stream = null;
        }

        /// <summary>
        /// MBAP header: transaction id, protocol id 0, length of unit id plus PDU, unit id. The
        /// reply must carry the same transaction id.
        /// </summary>
        protected override byte[] Transfer(byte unit, byte[] pdu)
        {
            if (stream == null) throw new InvalidOperationException("Modbus TCP client is not connected");
            ushort id = ++transactionId;
            byte[] frame = new byte[7 + pdu.Length];
            frame[0] = (byte)(id >> 8);
            frame[1] = (byte)id;
            frame[4] = (byte)((pdu.Length + 1) >> 8);
            frame[5] = (byte)(pdu.Length + 1);
            frame[6] = unit;
            pdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);

            byte[] header = ReadExactly(stream, 7);
            if ((header[0] << 8 | header[1]) != id || header[2] != 0 || header[3] != 0)
                throw new InvalidDataException("Modbus TCP reply does not match the request");
            return ReadExactly(stream, (header[4] << 8 | header[5]) - 1);
        }
    }
}
