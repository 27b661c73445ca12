/*
 * Wraps a FluentModbus RTU client to poll a list of Modbus items over a serial port, and exposes
 * the port settings with change notification. Items are grouped per Modbus type into read batches,
 * each a run of addresses on one server that fits into one request, and any change to Items
 * rebuilds them. Read starts one background pass at a time: for each type it reads every batch,
 * then lets each item of that type take its data, and it reports the first failure through
 * ModbusErrorEvent. The ReadReady flag gates passes, and BatchesChanged defers a rebuild asked for
 * during a pass to the start of the next Read. Serial settings other than the port name are held
 * on the client itself, and CommPort is used when Connect opens the port.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Ports;
using FluentModbus;
using System.ComponentModel;
using System.Collections;
using System.Collections.Specialized;
using Modbus.DataElements;
using System.IO;

namespace Modbus
{

    /// <summary>
    /// The getters report the values held by the client, and each setter raises PropertyChanged
    /// with the property's own name.
    /// </summary>
    public class RTUModbus:INotifyPropertyChanged
    {
        /// <summary>
        /// Raised with the tag or step that failed, a short fault text and the exception message;
        /// Read raises it from a background task, not from the caller's thread.
        /// </summary>
        public event ErrorEventHandler ModbusErrorEvent;
        public delegate void ErrorEventHandler(string Tag, string Fault, string Details);
        public event PropertyChangedEventHandler PropertyChanged;
        private ModbusRtuClient rtuClient = new ModbusRtuClient();

        public ObservableCollection<string> CommPorts { get; set; }
        /// <summary>
        /// The name is only used when Connect opens the port; it stays an empty string if no port
        /// was found at construction.
        /// </summary>
        private string _CommPort = "";
        public string CommPort
        {
            get { return _CommPort; }
            set
            {
                _CommPort = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CommPort)));
            }
        }

        public ObservableCollection<int> BaudRates { get; set; }

        public int BaudRate 
        {
            get { return rtuClient.BaudRate; }
            set 
            {
                rtuClient.BaudRate = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BaudRate)));
            }
        }

        /// <summary>
        /// Yields every Parity value, so the offered choices always match the enum.
        /// </summary>
        public IEnumerable<Parity> enumParitys
        {
            get { return Enum.GetValues(typeof(Parity)).Cast<Parity>(); }
        }

        public Parity Parity
        {
            get { return rtuClient.Parity; }
            set 
            { 
                rtuClient.Parity = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Parity)));
            }
        }

        public IEnumerable<StopBits> enumStopBits
        {
            get { return Enum.GetValues(typeof(StopBits)).Cast<StopBits>(); }
        }

        public StopBits StopBit
        {
            get { return rtuClient.StopBits; }
            set
            {
                rtuClient.StopBits = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StopBit)));
            }
        }

        public ObservableCollection<ModbusItem> Items= new ObservableCollection<ModbusItem>();

        private bool _Connected;
        public bool Connected
        {
            get { return _Connected; }
            set 
            { 
                _Connected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Connected)));
            }
        }
        /// <summary>
        /// True while no pass runs: Read clears it before starting the task, the task's finally
        /// sets it again, and SetReadBatchs checks it to decide whether to rebuild now or defer.
        /// </summary>
        private bool ReadReady = true;
        // Set when the batches are to be rebuilt while a poll runs; Read rebuilds them before the
        // next poll.
        private bool BatchesChanged = false;
        public RTUModbus()
        {
            // Any add or remove rebuilds the batches, at once or, while a poll runs, before the
            // next one, so each poll reads batches that match Items.
            Items.CollectionChanged += Items_CollectionChanged;
            // Ports are listed once, at construction; nothing here refreshes the list.
            CommPorts = new ObservableCollection<string>(SerialPort.GetPortNames());
            if (CommPorts.Count > 0) CommPort = CommPorts[0];
            BaudRates = new ObservableCollection<int>();
            BaudRates.Add(1200);
            BaudRates.Add(2400);
            BaudRates.Add(4800);
            BaudRates.Add(9600);
            BaudRates.Add(19200);
            BaudRates.Add(38400);
            // The default is written to the client, so a fresh instance uses 9600 baud unless it
            // is changed.
            BaudRate = 9600;
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            SetReadBatchs();
        }

        /// <summary>
        /// One batch list per Modbus type, rebuilt by SetReadBatchs and read by the background
        /// pass; each item's ReadBatch points at a batch in one of them.
        /// </summary>
        private List<ReadBatch> ReadBatchDI = new List<ReadBatch>();
        private List<ReadBatch> ReadBatchC = new List<ReadBatch>();
        private List<ReadBatch> ReadBatchIR = new List<ReadBatch>();
        private List<ReadBatch> ReadBatchHR = new List<ReadBatch>();

        public bool Connect()
        {
            try
            {
                // Connected and ReadReady are only set once the port has opened; ReadReady is set
                // again so Read can start a pass right after connecting.
                rtuClient.Connect(CommPort);
                Connected = true;
                ReadReady = true;
                return true;
            }
            catch(Exception err)
            {
                // A failed open is reported with an empty tag and returns false instead of
                // throwing.
                ModbusErrorEvent?.Invoke("", "ModbusRTU Connect Fail",err.Message);
                Connected = false;
            }
            return false;
        }

        public void Disconnect()
        {
            try
            {
                // Errors from closing are ignored, so Connected ends false in every case.
                rtuClient.Close();
            }
            catch { }
            Connected=false;
        }


        public void Read()
        {
            // A call made while a pass runs is dropped, not queued, so a call during a pass starts
            // no second one.
            if (!ReadReady) return;
            // This rebuild must come before ReadReady is cleared: SetReadBatchs only rebuilds
            // while ReadReady is true and would otherwise just set the flag again.
            if (BatchesChanged) SetReadBatchs();
            ReadReady = false;
            // The poll works on a copy of Items taken here, on the thread that changes them.
            var readItems = Items.ToList();
            // Holds the step or item tag in progress, so the error event names where the pass
            // stopped.
            string fault = "";

            Task.Run(() =>
            {
                try
                {
                    // A type is read only if the copy holds at least one item of it; all its
                    // batches are read first, and only then is each of its items given its data.
                    var modbusItems = readItems.Where(t => t.ModbusType == enumModbusType.DiscreteInput).OrderBy(t=>t.ServerAddress).OrderBy(t => t.Address);
                    if (modbusItems.Count() > 0)
                    {
                        fault = "Read DiscreteInputs";
                        foreach (var readbatch in ReadBatchDI)
                        {
                            // Start is counted from one, so Start - 1 is the protocol address;
                            // Start 1 reads from address 0. ServerAddress is sent as the unit id.
                            readbatch.Data = rtuClient.ReadDiscreteInputs(readbatch.ServerAddress, readbatch.Start - 1, readbatch.ByteCount).ToArray();
                        }

                        foreach (var item in modbusItems)
                        {
                            fault = item.Tag;
                            item.SetData();
                        }
                    }

                    modbusItems = readItems.Where(t => t.ModbusType == enumModbusType.Coil).OrderBy(t => t.ServerAddress).OrderBy(t => t.Address);
                    if (modbusItems.Count() > 0)
                    {
                        fault = "Read Coils";
                        foreach (var readbatch in ReadBatchC)
                        {
                            readbatch.Data = rtuClient.ReadCoils(readbatch.ServerAddress, readbatch.Start - 1, readbatch.ByteCount).ToArray();
                        }

                        foreach (var item in modbusItems)
                        {
                            fault = item.Tag;
                            item.SetData();
                        }

                    }

                    modbusItems = readItems.Where(t => t.ModbusType == enumModbusType.InputRegister).OrderBy(t => t.ServerAddress).OrderBy(t => t.Address);
                    if (modbusItems.Count() > 0)
                    {
                        fault = "Read InputRegisters";
                        foreach (var readbatch in ReadBatchIR)
                        {
                            // The read is typed as bytes, so ByteCount is the number of bytes
                            // requested, two per register.
                            readbatch.Data = rtuClient.ReadInputRegisters<byte>(readbatch.ServerAddress, readbatch.Start - 1, readbatch.ByteCount).ToArray();
                        }

                        foreach (var item in modbusItems)
                        {
                            fault = item.Tag;
                            item.SetData();
                        }
                    }

                    modbusItems = readItems.Where(t => t.ModbusType == enumModbusType.HoldingRegister).OrderBy(t => t.ServerAddress).OrderBy(t => t.Address);
                    if (modbusItems.Count() > 0)
                    {
                        fault = "Read HoldingRegisters";
                        foreach (var readbatch in ReadBatchHR)
                        {
                            readbatch.Data = rtuClient.ReadHoldingRegisters<byte>(readbatch.ServerAddress, readbatch.Start - 1, readbatch.ByteCount).ToArray();
                        }

                        foreach (var item in modbusItems)
                        {
                            fault = item.Tag;
                            item.SetData();
                        }
                    }
                }
                catch (Exception err)
                {
                    // The first exception ends the whole pass, so the types after the failing one
                    // are not read in this pass.
                    ModbusErrorEvent?.Invoke(fault, "ModbusRTU Read Error",err.Message);
                }
                finally
                {
                    // The gate reopens after every pass, so a failed one does not stop the next.
                    ReadReady = true;
                }
            });
        }

        /// <summary>
        /// Berechnet aus der aktuellen ItemListe die ReadBatches
        /// </summary>
        public void SetReadBatchs()
        {
            List<ReadBatch> ReadBatches=new List<ReadBatch>();
            // A running poll still reads the current batches, so they are rebuilt before the next.
            BatchesChanged = !ReadReady;
            if (BatchesChanged) return;
            // The lists are cleared in place, so the poll sees the new batches through the same
            // fields.
            ReadBatchDI.Clear();
            ReadBatchC.Clear();
            ReadBatchIR.Clear();
            ReadBatchHR.Clear();

            foreach (var item in Items.OrderBy(t=>t.ModbusType).OrderBy(t => t.ServerAddress).OrderBy(t => t.Address))
            {
                if (item.ModbusType== enumModbusType.DiscreteInput) ReadBatches = ReadBatchDI;
                else if (item.ModbusType == enumModbusType.Coil) ReadBatches = ReadBatchC;
                else if (item.ModbusType == enumModbusType.InputRegister) ReadBatches = ReadBatchIR;
                else if (item.ModbusType== enumModbusType.HoldingRegister) ReadBatches = ReadBatchHR;
                // A new batch starts for the first item of a group, on a change of server address,
                // or when adding this item would make the read exceed 250 bytes, the 125 registers
                // one request may ask for. For example, Start 10, Address 20 and ByteCount 4 give
                // 2*(20-10+1)+4-2 = 24 bytes.
                if (ReadBatches.Count == 0 || 
                    item.ServerAddress != ReadBatches.Last().ServerAddress ||
                    2 * (item.Address - ReadBatches.Last().Start + 1) + item.ByteCount - 2 > 250)
                {
                    ReadBatch newRB = new ReadBatch();
                    ReadBatches.Add(newRB);
                    newRB.ServerAddress = item.ServerAddress;
                    newRB.Start = item.Address;
                    newRB.End = item.Address;
                }
                else
                {
                    ReadBatches.Last().End = item.Address;
                }
                // The batch covers two bytes per register from Start to End, plus whatever the
                // last item needs beyond its first register, unless an earlier item reaches
                // further. For example, Start 5, End 7 and a last item of 4 bytes give 2*3+4-2 = 8
                // bytes.
                ReadBatches.Last().ByteCount = Math.Max(ReadBatches.Last().ByteCount, 2 * (ReadBatches.Last().End - ReadBatches.Last().Start + 1) + item.ByteCount - 2);
                // Links the item to the batch that covers it; that batch's ByteCount may still
                // grow as later items join it.
                item.ReadBatch = ReadBatches.Last();
            }
        }
    }
}
