/*
 * Reads and writes Modbus points over TCP through one FluentModbus ModbusTcpClient, with
 * change-notifying properties for address, port, unit and connection state. SetReadBatchs groups
 * the items of the observable collection into ReadBatch blocks, one list per data type, and links
 * each item to its block. ReadSync and Read request every block of a type and then call SetData on
 * each item of that type; Read does this on a pool thread gated by ReadReady, and rebuilds asked
 * for meanwhile wait on BatchesChanged. Write sends a coil or one or two holding registers, gated
 * by WriteReady. Failures are raised through ModbusErrorEvent, not thrown.
 */
using FluentModbus;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace Modbus
{
    public class TCPModbus:INotifyPropertyChanged
    {
        /// <summary>
        /// One client serves Connect, every read pass and every Write, so Connect has to succeed
        /// before requests reach a device.
        /// </summary>
        ModbusTcpClient tcpClient = new ModbusTcpClient();
        
        /// <summary>
        /// Default target, kept until the setter accepts a parsable address.
        /// </summary>
        private IPAddress _ModbusIPAddress = IPAddress.Parse("192.168.5.11");

        public string ModbusIPAddress
        {
            get { return _ModbusIPAddress.ToString(); }
            set
            {
                IPAddress ip;
                // Null, empty, unchanged or unparsable values are dropped without notice; an
                // accepted one is passed to SetFavIP and then announced.
                if (!string.IsNullOrEmpty(value) && _ModbusIPAddress.ToString() != value && IPAddress.TryParse(value, out ip))
                {
                    _ModbusIPAddress = ip;
                    WPFTools.Tools.RegistryTools.SetFavIP(_ModbusIPAddress.ToString(), "TCPModbus");
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ModbusIPAddress"));
                }
            }
        }

        /// <summary>
        /// 502 is the registered Modbus TCP port.
        /// </summary>
        private int _Port = 502;

        public int Port
        {
            get { return _Port; }
            set { _Port = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Port"));
            }
        }

        /// <summary>
        /// Only Write uses this unit; reads take the unit from each item through its batch.
        /// </summary>
        private int _ServerAddress = 1;

        public int ServerAddress
        {
            get { return _ServerAddress; }
            set { _ServerAddress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ServerAddress"));
            }
        }


        private bool _Connected = false;

        public bool Connected
        {
            get { return _Connected; }
            set { _Connected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Connected"));
            }
        }

        /// <summary>
        /// Cleared while a Read pass runs; Read refuses to start and SetReadBatchs defers while it
        /// is false.
        /// </summary>
        public bool ReadReady = true;
        /// <summary>
        /// Cleared during a Write, so a Write called meanwhile returns without sending.
        /// </summary>
        public bool WriteReady = true;
        // Set when the batches are to be rebuilt while a read pass runs; Read rebuilds them before
        // the next pass.
        private bool BatchesChanged = false;

        public ObservableCollection<ModbusItem> Items = new ObservableCollection<ModbusItem>() ;

        /// <summary>
        /// Tag is "address - item tag" for read and write errors and empty for a failed connect.
        /// </summary>
        public delegate void ErrorEventHandler(string Tag, string Fault, string Details);
        public event ErrorEventHandler ModbusErrorEvent;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each list holds the blocks of one data type in the order SetReadBatchs built them; read
        /// passes iterate these same lists, which is why a rebuild during a pass is deferred.
        /// </summary>
        private List<DataElements.ReadBatch> ReadBatchDI = new List<DataElements.ReadBatch>();
        private List<DataElements.ReadBatch> ReadBatchC = new List<DataElements.ReadBatch>();
        private List<DataElements.ReadBatch> ReadBatchIR = new List<DataElements.ReadBatch>();
        private List<DataElements.ReadBatch> ReadBatchHR = new List<DataElements.ReadBatch>();

        public TCPModbus()
        {
            // If GetFavIP yields null, empty or unparsable text, the setter ignores it and the
            // default address stays.
            ModbusIPAddress = WPFTools.Tools.RegistryTools.GetFavIP("TCPModbus");
            // Only adds, removes, replacements and resets rebuild the batches, at once or, while a
            // read pass runs, before the next one. Changing an item's address or type in place does
            // not.
            Items.CollectionChanged += Items_CollectionChanged;
        }

        private void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            SetReadBatchs();
        }

        /// <summary>
        /// Parses the address text back to an IPAddress; any exception from parsing or connecting
        /// raises the error event, sets Connected false and returns false.
        /// </summary>
        public bool Connect()
        {
            try
            {
                IPAddress Server = IPAddress.Parse(ModbusIPAddress);
                tcpClient.Connect(new IPEndPoint(Server, Port));
                Connected = true;
                // Opens the read gate for the new connection.
                ReadReady = true;
                return true;
            }
            catch (Exception er)
            {
                ModbusErrorEvent?.Invoke("", "ModbusTCP Connect Fail", er.Message);
                Connected = false;
            }
            return false;
        }
        public void Disconnect()
        {
            // Clears Connected after the client call; an exception from Disconnect propagates and
            // leaves Connected as it was.
            tcpClient.Disconnect();
            Connected = false;
        }

        /// <summary>
        /// Runs on the caller's thread over the live Items, without consulting or changing
        /// ReadReady. The first failing request ends the pass: types already read keep their new
        /// data, later types keep the previous data, and false is returned.
        /// </summary>
        public bool ReadSync()
        {
            string tag = "";
            if (BatchesChanged) SetReadBatchs();
            try
            {

                // The last OrderBy decides the order; being stable, it leaves ties on Address in
                // ServerAddress order.
                IEnumerable<ModbusItem> items = Items
                .Where(t => t.ModbusType == enumModbusType.DiscreteInput)
                .OrderBy(t => t.ServerAddress)
                .OrderBy(t => t.Address);
                // A type with no items sends no requests.
                if (items.Count() > 0)
                {
                    foreach (var b in ReadBatchDI)
                    {
                        // Start - 1 turns the 1-based item address into the 0-based protocol
                        // address, so Start 1 requests address 0.
                        var data = tcpClient.ReadDiscreteInputs(b.ServerAddress, b.Start - 1, b.ByteCount);
                        b.Data = data.ToArray();
                    }
                    // SetData runs only after every block of this type has been filled, so items
                    // spanning a block's data see the current read.
                    foreach (var i in items)
                    {
                        tag = i.Tag;
                        i.SetData();
                    }

                }
                items = Items
                .Where(t => t.ModbusType == enumModbusType.Coil)
                .OrderBy(t => t.ServerAddress)
                .OrderBy(t => t.Address);
                if (items.Count() > 0)
                {
                    foreach (var b in ReadBatchC)
                    {
                        var data = tcpClient.ReadCoils(b.ServerAddress, b.Start - 1, b.ByteCount);
                        b.Data = data.ToArray();
                    }
                    foreach (var i in items)
                    {
                        tag = i.Tag;
                        i.SetData();
                    }

                }
                items = Items
                .Where(t => t.ModbusType == enumModbusType.InputRegister)
                .OrderBy(t => t.ServerAddress)
                .OrderBy(t => t.Address);
                if (items.Count() > 0)
                {
                    foreach (var b in ReadBatchIR)
                    {
                        // With byte as element type the count is in bytes, so a ByteCount of 24
                        // asks for 12 registers.
                        var data = tcpClient.ReadInputRegisters<byte>(b.ServerAddress, b.Start - 1, b.ByteCount);
                        b.Data = data.ToArray();
                    }
                    foreach (var i in items)
                    {
                        tag = i.Tag;
                        i.SetData();
                    }

                }
                items = Items
                .Where(t => t.ModbusType == enumModbusType.HoldingRegister)
                .OrderBy(t => t.ServerAddress)
                .OrderBy(t => t.Address);
                if (items.Count() > 0)
                {
                    foreach (var b in ReadBatchHR)
                    {
                        var data = tcpClient.ReadHoldingRegisters<byte>(b.ServerAddress, b.Start - 1, b.ByteCount);
                        b.Data = data.ToArray();
                    }
                    foreach (var i in items)
                    {
                        tag = i.Tag;
                        i.SetData();
                    }

                }

            }
            catch (Exception e)
            {
                // tag names the last item whose SetData began; a failing request reports the tag
                // left from the previous type, or empty.
                ModbusErrorEvent?.Invoke(ModbusIPAddress + " - " + tag, "ModbusTCP Read Error", e.Message);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Returns false without reading while a pass is still running.
        /// </summary>
        public bool Read()
        {
            if (!ReadReady)
                return false;

            if (BatchesChanged) SetReadBatchs();
            // Cleared before the task is queued, so a second call made before the pass starts is
            // refused too.
            ReadReady = false;
            // The pass works on a copy of Items taken here, on the thread that changes them.
            var readItems = Items.ToList();
            string tag = "";
            // The pass reads readItems, so items added or removed after this point wait for the
            // next pass.
            Task.Run(() =>
            {
                try
                {
                    var items = readItems
                    .Where(t => t.ModbusType == enumModbusType.DiscreteInput)
                    .OrderBy(t => t.ServerAddress)
                    .OrderBy(t => t.Address);
                    if (items.Count() > 0)
                    {
                        foreach (var b in ReadBatchDI)
                        {
                            var data = tcpClient.ReadDiscreteInputs(b.ServerAddress, b.Start - 1, b.ByteCount);
                            b.Data = data.ToArray();
                        }
                        foreach (var i in items)
                        {
                            tag = i.Tag;
                            i.SetData();
                        }

                    }
                    items = readItems
                    .Where(t => t.ModbusType == enumModbusType.Coil)
                    .OrderBy(t => t.ServerAddress)
                    .OrderBy(t => t.Address);
                    if (items.Count() > 0)
                    {
                        foreach (var b in ReadBatchC)
                        {
                            var data = tcpClient.ReadCoils(b.ServerAddress, b.Start - 1, b.ByteCount);
                            b.Data = data.ToArray();
                        }
                        foreach (var i in items)
                        {
                            tag = i.Tag;
                            i.SetData();
                        }

                    }
                    items = readItems
                    .Where(t => t.ModbusType == enumModbusType.InputRegister)
                    .OrderBy(t => t.ServerAddress)
                    .OrderBy(t => t.Address);
                    if (items.Count() > 0)
                    {
                        foreach (var b in ReadBatchIR)
                        {
                            var data = tcpClient.ReadInputRegisters<byte>(b.ServerAddress, b.Start - 1, b.ByteCount);
                            b.Data = data.ToArray();
                        }
                        foreach (var i in items)
                        {
                            tag = i.Tag;
                            i.SetData();
                        }

                    }
                    items = readItems
                    .Where(t => t.ModbusType == enumModbusType.HoldingRegister)
                    .OrderBy(t => t.ServerAddress)
                    .OrderBy(t => t.Address);
                    if (items.Count() > 0)
                    {
                        foreach (var b in ReadBatchHR)
                        {
                            var data = tcpClient.ReadHoldingRegisters<byte>(b.ServerAddress, b.Start - 1, b.ByteCount);
                            b.Data = data.ToArray();
                        }
                        foreach (var i in items)
                        {
                            tag = i.Tag;
                            i.SetData();
                        }

                    }
                }
                catch (Exception e)
                {
                    // The handlers are run on the application's dispatcher thread, and the pass
                    // waits for them before ReadReady is set again.
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate
                    {
                        ModbusErrorEvent?.Invoke(ModbusIPAddress + " - " + tag, "ModbusTCP Read Error", e.Message);
                    });

                }
                finally
                {
                    // Set after every pass, so a failed one does not stop the next.
                    ReadReady = true;
                }
            });
            // The task is not awaited, so true means the pass was started, not that it succeeded.
            return true;
            
        }

        /// <summary>
        /// Types other than coil and holding register send nothing. Errors are reported, not
        /// thrown.
        /// </summary>
        public void Write(ModbusItem item, double value)
        {
            if (!WriteReady)
                return;

            WriteReady = false;
            try
            {
                if (item.ModbusType == enumModbusType.Coil)
                {
                    
                    // Uses the ServerAddress property, not the item's. Any value above 0 switches
                    // the coil on. Each write is waited for, so its failure is reported below and
                    // the writes do not overlap.
                    tcpClient.WriteSingleCoilAsync(ServerAddress, item.Address-1, value > 0).GetAwaiter().GetResult();
                }

                if (item.ModbusType == enumModbusType.HoldingRegister)
                {
                    // Register writes go to the same unit as coil writes, the ServerAddress property.
                    byte us = (byte)ServerAddress;
                    // GetData yields the bytes to send; 2 bytes fill one register, anything else
                    // is split across two.
                    var data = item.GetData(value);
                    if (data.Length == 2)
                    {
                        tcpClient.WriteSingleRegisterAsync(us, (ushort)(item.Address-1), data).GetAwaiter().GetResult();
                    }
                    else
                    {
                        // The first 2 bytes go to address Address-1 and the next 2 to Address, so
                        // item Address 40 writes protocol registers 39 and 40; bytes after the
                        // fourth are not sent.
                        byte[] b1 = { data[0], data[1] };
                        tcpClient.WriteSingleRegisterAsync(us, (ushort)(item.Address-1), b1).GetAwaiter().GetResult();

                        byte[] b2 = { data[2], data[3] };
                        tcpClient.WriteSingleRegisterAsync(us, (ushort)(item.Address) , b2).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception e)
            {
                ModbusErrorEvent?.Invoke(ModbusIPAddress + " - " + item.Tag, "ModbusTCP Write Error", e.Message);
            }
            finally
            {
                // Reopened after success or failure, so one failed write does not block later
                // ones.
                WriteReady = true;
            }
        }

        /// <summary>
        /// Called on every collection change and before a read pass when a rebuild was deferred.
        /// Each item's ReadBatch is replaced with a new block object, so data from the last pass is
        /// gone until the next read.
        /// </summary>
        public void SetReadBatchs()
        {
            // Placeholder until the item's type picks one of the four lists.
            List<DataElements.ReadBatch> t = new List<DataElements.ReadBatch>();
            // A running read pass still reads the current lists, so they are rebuilt before the next.
            BatchesChanged = !ReadReady;
            if (BatchesChanged) return;
            // Cleared only when no pass runs, so a running pass never sees half-built lists.
            ReadBatchDI.Clear();
            ReadBatchC.Clear();
            ReadBatchIR.Clear();
            ReadBatchHR.Clear();


            // Each OrderBy re-sorts fully and is stable, so the order is Address, then
            // ServerAddress, then ModbusType.
            foreach (var item in Items.OrderBy(m => m.ModbusType).
                OrderBy(m => m.ServerAddress).
                OrderBy(m => m.Address)
                )
            {
                if (item.ModbusType == enumModbusType.DiscreteInput)
                {
                    t = ReadBatchDI;
                }
                else if (item.ModbusType == enumModbusType.Coil)
                {
                    t = ReadBatchC;
                }
                else if (item.ModbusType == enumModbusType.InputRegister)
                {
                    t = ReadBatchIR;
                }
                else if (item.ModbusType == enumModbusType.HoldingRegister)
                {
                    t = ReadBatchHR;
                }
                // A new block starts when the list is empty, when the server changes, or when the
                // block would exceed 250 bytes, the 125 registers one request may ask for. The size
                // counts 2 bytes per address from Start up to the item, then swaps the item's first
                // 2 bytes for its full ByteCount. For example, Start 100, Address 110 and ByteCount 4
                // give 11*2+4-2 = 24.
                if (t.Count == 0 ||
                    item.ServerAddress != t.Last().ServerAddress ||
                    (item.Address-t.Last().Start+1) * 2 + item.ByteCount - 2 > 250)
                {
                    // A new block starts at the item's address with ByteCount 2 from ReadBatch,
                    // raised by the Max below to the item's own size.
                    var b = new DataElements.ReadBatch();
                    t.Add(b);
                    b.ServerAddress = item.ServerAddress;
                    b.Start = item.Address;
                    b.End = item.Address;
                }
                else
                {
                    t.Last().End = item.Address;
                }

                // Recomputed after every item with the size of the item just added, so the block
                // ends at that item's last byte, unless an earlier item reaches further.
                t.Last().ByteCount = Math.Max(t.Last().ByteCount, (t.Last().End - t.Last().Start + 1) * 2 + item.ByteCount - 2);
                // Links the item to the block that the read passes fill, where its SetData will
                // find the bytes.
                item.ReadBatch = t.Last();
                
            }
        }

    }
}
