/*
 * Checks the Modbus drivers: how TCPModbus and RTUModbus group items into read batches, how an
 * item reorders and encodes register bytes, how the IP address setting rejects bad input, and what
 * goes on the wire. Wire tests start a TcpListener on a free loopback port and connect a TCPModbus
 * to it. Serve reads the single 12-byte request and sends a scripted reply, and the test then
 * compares the captured request byte for byte. Failures are observed through ModbusErrorEvent,
 * whose second argument names the fault.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Modbus;
using Xunit;

namespace Tests
{
    public class ModbusTests
    {
        /// <summary>
        /// Builds an item from the fields that batching looks at: type, address, format and server
        /// (unit) address. Format defaults to Decimal and server to 1.
        /// </summary>
        static ModbusItem Item(enumModbusType type, int address, enumModFormat format = enumModFormat.Decimal, int server = 1)
        {
            return new ModbusItem { ModbusType = type, Address = address, ModFormat = format, ServerAddress = server };
        }

        // Adding to Items rebuilds the batches (TCP and RTU each have their own SetReadBatchs).
        static ObservableCollection<ModbusItem> Items(bool tcp)
        {
            return tcp ? new TCPModbus().Items : new RTUModbus().Items;
        }

        [Theory, InlineData(true), InlineData(false)]
        public void SetReadBatchs_GroupsItemsOfOneTypeIntoOneBatch(bool tcp)
        {
            var items = Items(tcp);
            var hr1 = Item(enumModbusType.HoldingRegister, 1);
            var hr5 = Item(enumModbusType.HoldingRegister, 5, enumModFormat.Float);
            var ir3 = Item(enumModbusType.InputRegister, 3);
            var c2 = Item(enumModbusType.Coil, 2);
            // The items are added out of address order, with hr1 last. The batch is still expected
            // to span addresses 1 to 5.
            foreach (var i in new[] { hr5, ir3, c2, hr1 }) items.Add(i);

            Assert.Same(hr1.ReadBatch, hr5.ReadBatch);
            Assert.Equal(1, hr1.ReadBatch.Start);
            Assert.Equal(5, hr1.ReadBatch.End);
            // 5 registers, the last one a 4-byte float: 2*5+4-2.
            Assert.Equal(12, hr1.ReadBatch.ByteCount);
            Assert.NotSame(hr1.ReadBatch, ir3.ReadBatch);
            Assert.Equal(3, ir3.ReadBatch.Start);
            // One Decimal register gives 2*1+2-2 = 2 bytes.
            Assert.Equal(2, ir3.ReadBatch.ByteCount);
            // The coil gets a batch of its own, apart from the input register.
            Assert.NotSame(ir3.ReadBatch, c2.ReadBatch);
        }

        [Theory, InlineData(true), InlineData(false)]
        public void SetReadBatchs_StartsANewBatchWhenTheServerChanges(bool tcp)
        {
            var items = Items(tcp);
            var a = Item(enumModbusType.HoldingRegister, 1, server: 1);
            var b = Item(enumModbusType.HoldingRegister, 2, server: 2);
            items.Add(a);
            items.Add(b);

            // The types match and the addresses are adjacent, yet a different server means a
            // separate request.
            Assert.NotSame(a.ReadBatch, b.ReadBatch);
            Assert.Equal(2, b.ReadBatch.ServerAddress);
            Assert.Equal(2, b.ReadBatch.Start);
        }

        /// <summary>
        /// A Modbus read request carries at most 125 registers, which is 250 bytes, and the limit
        /// counts the last item's full width.
        /// </summary>
        [Theory, InlineData(true), InlineData(false)]
        public void SetReadBatchs_SplitsPast125RegistersCountingTheLastItemsFormat(bool tcp)
        {
            var items = Items(tcp);
            var first = Item(enumModbusType.HoldingRegister, 1);
            var fits = Item(enumModbusType.HoldingRegister, 124, enumModFormat.Float);
            var over = Item(enumModbusType.HoldingRegister, 125, enumModFormat.Float);
            items.Add(first);
            items.Add(fits);
            // 2*124+4-2 = 250 bytes, 125 registers, still fit.
            Assert.Same(first.ReadBatch, fits.ReadBatch);
            Assert.Equal(250, first.ReadBatch.ByteCount);

            // 2*125+4-2 = 252 bytes do not.
            items.Add(over);
            Assert.Same(first.ReadBatch, fits.ReadBatch);
            Assert.NotSame(fits.ReadBatch, over.ReadBatch);
            Assert.Equal(125, over.ReadBatch.Start);
            // The float at 125 starts its own batch: two registers, 4 bytes.
            Assert.Equal(4, over.ReadBatch.ByteCount);
        }

        [Theory]
        [InlineData(enumModSwap.None, enumModFormat.Float, new byte[] { 0x12, 0x34, 0x56, 0x78 })]
        [InlineData(enumModSwap.ByteWord, enumModFormat.Float, new byte[] { 0x78, 0x56, 0x34, 0x12 })]
        [InlineData(enumModSwap.Byte, enumModFormat.Float, new byte[] { 0x34, 0x12, 0x78, 0x56 })]
        [InlineData(enumModSwap.Word, enumModFormat.Int32, new byte[] { 0x56, 0x78, 0x12, 0x34 })]
        public void Swap_ReordersTheItemsBytesFromIndex(enumModSwap swap, enumModFormat format, byte[] expected)
        {
            var item = new ModbusItem { ModFormat = format, ModSwap = swap };
            // Filler bytes on both sides show that Swap reads only the format's 4 bytes, starting
            // at index 2.
            byte[] data = { 0xAA, 0xBB, 0x12, 0x34, 0x56, 0x78, 0xCC };

            // ByteWord reverses all four bytes, Byte swaps the bytes within each register, Word
            // swaps the two registers, and None keeps the order.
            Assert.Equal(expected, item.Swap(2, data));
        }

        [Theory]
        [InlineData(enumModFormat.Decimal, 1234.9, new byte[] { 0x04, 0xD2 })]
        [InlineData(enumModFormat.Float, 1.5, new byte[] { 0x3F, 0xC0, 0x00, 0x00 })]
        [InlineData(enumModFormat.Int32, -2.0, new byte[] { 0xFF, 0xFF, 0xFF, 0xFE })]
        public void GetData_EncodesTheFormatInRegisterOrder(enumModFormat format, double value, byte[] expected)
        {
            // ByteWord, the default swap, gives the big-endian order a device expects.
            var item = new ModbusItem { ModFormat = format };

            // 1234.9 becomes 0x04D2, which is 1234, so the fraction is cut off rather than
            // rounded. -2 as Int32 is its two's complement.
            Assert.Equal(expected, item.GetData(value));
        }

        [Fact]
        public void ModbusIPAddress_KeepsOnlyAcceptedChangesAndANewConnectionStartsWithThem()
        {
            var tcp = new TCPModbus { ModbusIPAddress = "127.0.0.3" };
            tcp.ModbusIPAddress = "127.0.0.2";
            int raised = 0;
            tcp.PropertyChanged += (s, e) => raised++;

            // An empty string and an octet over 255 are rejected, and setting the current address
            // again is no change. None of the three raises PropertyChanged.
            tcp.ModbusIPAddress = "";
            tcp.ModbusIPAddress = "127.0.0.256";
            tcp.ModbusIPAddress = "127.0.0.2";

            Assert.Equal(0, raised);
            Assert.Equal("127.0.0.2", tcp.ModbusIPAddress);
            // A new instance starts with the last accepted address, so the value is shared between
            // instances.
            Assert.Equal("127.0.0.2", new TCPModbus().ModbusIPAddress);
        }

        // A one-connection Modbus TCP server on 127.0.0.1: reads one request, answers with reply.
        static async Task<byte[]> Serve(TcpListener listener, System.Func<byte[], byte[]> reply)
        {
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var stream = client.GetStream();
                byte[] request = new byte[12];
                // ReadAsync may return fewer bytes than asked, so this loops until the whole
                // request is in: 7 bytes of MBAP header and a 5-byte PDU.
                for (int n = 0; n < 12;) n += await stream.ReadAsync(request, n, 12 - n);
                byte[] answer = reply(request);
                await stream.WriteAsync(answer, 0, answer.Length);
                return request;
            }
        }

        static TCPModbus Connected(TcpListener listener)
        {
            // Port 0 lets the system pick a free port, which LocalEndpoint shows only after Start.
            // Connect succeeds because the listener queues the connection before Serve accepts it.
            listener.Start();
            var tcp = new TCPModbus { ModbusIPAddress = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            Assert.True(tcp.Connect());
            return tcp;
        }

        [Fact]
        public async Task Write_SendsTheRegisterToTheConfiguredPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            var tcp = Connected(listener);
            // Echoing the request is the normal Modbus reply to a write of one register.
            var server = Serve(listener, r => r);
            var item = Item(enumModbusType.HoldingRegister, 10);

            tcp.Write(item, 0x1234);

            // The five-second guard fails the test instead of hanging when no request arrives.
            Assert.Same(server, await Task.WhenAny(server, Task.Delay(5000)));
            // MBAP: transaction 1, protocol 0, length 6, unit 1 (ServerAddress); function 6, offset 9, value.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 6, 1, 6, 0, 9, 0x12, 0x34 }, await server);
            tcp.Disconnect();
            listener.Stop();
        }

        [Fact]
        public void Write_AFailedWriteIsReportedAndDoesNotBlockTheNext()
        {
            var tcp = new TCPModbus();
            var faults = new List<string>();
            tcp.ModbusErrorEvent += (t, f, d) => faults.Add(f);
            var item = Item(enumModbusType.HoldingRegister, 10);

            // Not connected, so both writes fail.
            tcp.Write(item, 1);
            // Both failures must be reported, so the first write leaves nothing behind that blocks
            // the second.
            tcp.Write(item, 2);

            Assert.Equal(new[] { "ModbusTCP Write Error", "ModbusTCP Write Error" }, faults);
        }

        [Fact]
        public void RTURead_AFailedPollDoesNotStopTheNext()
        {
            var rtu = new RTUModbus();
            rtu.Items.Add(Item(enumModbusType.HoldingRegister, 1));
            var faults = new ConcurrentQueue<string>();
            rtu.ModbusErrorEvent += (t, f, d) => faults.Enqueue(f);

            // Not connected, so every poll fails; a poll in flight drops the call.
            for (int n = 0; n < 100 && faults.Count < 2; n++)
            {
                // Polls at most 100 times, 20 ms apart, until two faults are in. The handler may
                // run on another thread, hence the ConcurrentQueue.
                rtu.Read();
                Thread.Sleep(20);
            }

            Assert.Equal(new[] { "ModbusRTU Read Error", "ModbusRTU Read Error" }, faults.Take(2));
        }

        [Fact]
        public async Task ReadSync_ExceptionReplyRaisesAnErrorNamingTheCode()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            var tcp = Connected(listener);
            // The exception reply carries the request's transaction id, protocol 0, and length 3
            // for unit, function and code. Then come the request's unit, function 3 with its high
            // bit set (0x83) and exception code 2.
            var server = Serve(listener, r => new byte[] { r[0], r[1], 0, 0, 0, 3, r[6], 0x83, 0x02 });
            tcp.Items.Add(Item(enumModbusType.HoldingRegister, 5, server: 4));
            string fault = null, details = null;
            tcp.ModbusErrorEvent += (t, f, d) => { fault = f; details = d; };

            // ReadSync reports the failed read through its result as well as through
            // ModbusErrorEvent.
            Assert.False(tcp.ReadSync());

            // Unit 4, function 3, offset 4, one register.
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 6, 4, 3, 0, 4, 0, 1 }, await server);
            Assert.Equal("ModbusTCP Read Error", fault);
            // The details carry the exception code taken from the reply.
            Assert.Contains("exception code 2", details);
            tcp.Disconnect();
            listener.Stop();
        }
    }
}
