/*
 * Maps one Modbus data point onto the raw bytes of a batch read and back again. SetData finds the
 * point's bits or bytes in its ReadBatch's Data by their offset from the batch's Start. It
 * reorders them with Swap and converts them into the Data double, which raises PropertyChanged on
 * the UI thread. GetData goes the other way, turning a value into bytes in the same order for
 * writing. Setting ServerAddress, ModbusType, ModFormat or ModSwap also stores the value in a
 * static Last* field shared by every instance, and ModbusRTUBrowse reads LastServerAddress from
 * there.
 */
using System;
using System.Windows;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections;
using Modbus.DataElements;
using System.Windows.Controls;
using WPFTools.Controls;

namespace Modbus
{
    /// <summary>
    /// Holds a start address and a count, both zero until set.
    /// </summary>
    public class ReadItem
    {
        public ushort StartAddress { get; set; }
        public ushort Count { get; set; }
        public ReadItem()
        {
            StartAddress = 0;
            Count = 0;
        }
    }
    public class ModbusItem : INotifyPropertyChanged
    {
        // last new connection //
        public static int LastServerAddress = 1;
        public static enumModbusType LastType = enumModbusType.HoldingRegister;
        public static enumModFormat LastFormat = enumModFormat.Decimal;
        public static enumModSwap LastSwap = enumModSwap.ByteWord;
        /// <summary>
        /// Cleared only by a SetData call that runs to its end; an exception thrown inside SetData
        /// leaves it as it was.
        /// </summary>
        public bool Faulted = false;
        /// <summary>
        /// SetData needs this set, because it indexes this batch's Data by the offset from its
        /// Start.
        /// </summary>
        public ReadBatch ReadBatch = null;
        private int _Address = 1;
        public string Tag
        {
            get
            {
                string Name = "Server: " + ServerAddress.ToString();
                Name += " Item: " + ModbusType.ToString() + "[" + Address.ToString() + "]";
                return Name;
            }
        }
        public int Address
        {
            get
            {
                return _Address;

            }
            set
            {
                // Zero and negative values are ignored, so Address stays at 1 or above.
                if (value > 0) _Address = value;
            }
        }
        /// <summary>
        /// -1 reads the whole register as a number; 0 or more makes SetData read only that bit of
        /// the swapped bytes.
        /// </summary>
        public int BitOffset = -1;
        private int _ServerAddress = 1;
        public int ServerAddress
        {
            get { return _ServerAddress; }
            set
            {
                _ServerAddress = value;
                LastServerAddress = value;
            }
        }
        private int _ByteCount = 2;
        public int ByteCount
        {
            get => _ByteCount;
            set => _ByteCount = value;
        }
        private double _Data = 0;
        public double Data
        {
            get => _Data;
            set
            {
                _Data = value;
                // Invoke runs the notification synchronously on the UI thread, so a setter on
                // another thread waits until the UI has handled it; this needs a running WPF
                // Application.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Data"));
                });
            }
        }
        public DateTime Time { get; set; }
        private enumModbusType _ModbusType;
        public enumModbusType ModbusType
        {
            get
            {
                return _ModbusType;
            }
            set
            {
                _ModbusType = value;
                LastType = value;
            }
        }
        private enumModFormat _ModFormat;
        public enumModFormat ModFormat
        {
            get
            {   return _ModFormat;  }
            set
            {
                _ModFormat = value;
                LastFormat = _ModFormat;
                // Formats other than these three leave ByteCount as it was.
                if (_ModFormat == enumModFormat.Decimal) ByteCount = 2;
                else if (_ModFormat == enumModFormat.Float || _ModFormat == enumModFormat.Int32) ByteCount = 4;
            }
        }
        private enumModSwap _ModSwap = enumModSwap.ByteWord;
        public enumModSwap ModSwap
        {
            get
            {
                return _ModSwap;
            }
            set
            {
                _ModSwap = value;
                LastSwap = value;
            }
        }
        public ModbusItem()
        {
        }
        /// <summary>
        /// Copies ByteCount bytes starting at Index. None keeps their order. ByteWord reverses
        /// them, e.g. 12 34 56 78 becomes 78 56 34 12, the little-endian order BitConverter reads
        /// on Windows. Byte swaps the two bytes of each register (34 12 78 56) and Word swaps the
        /// registers (56 78 12 34), so a 2-byte value keeps its order under Word.
        /// </summary>
        public byte[] Swap(int Index, byte[] result)
        {
            byte[] Arr = new byte[ByteCount];
            for (int i = 0; i < Arr.Length; i++)
            {
                // Reads result[Index] through result[Index + ByteCount - 1]; the caller has to
                // keep that range inside the array.
                if (ModSwap == enumModSwap.None) Arr[i] = result[Index + i];
                else if (ModSwap == enumModSwap.ByteWord) Arr[i] = result[Index + Arr.Length- 1 - i];
                else if (ModSwap == enumModSwap.Byte)
                {
                    int Ind = Index + i + 1;
                    if (i % 2 == 1) Ind -= 2;
                    Arr[i] = result[Ind];
                }
                else if (ModSwap == enumModSwap.Word)
                {
                    int Ind = i + 2;
                    if (Ind >= Arr.Length) Ind -= Arr.Length;
                    Arr[i] = result[Index + Ind];
                }
            }
            return Arr;
        }
        public void  SetData()
        {
            Time = DateTime.Now;
            if (ModbusType == enumModbusType.Coil || ModbusType == enumModbusType.DiscreteInput)
            {
                int R;
                // Coils and inputs are packed eight per byte, lowest bit first: with Start 10 and
                // Address 21 the offset is 11, so Q is 1 and R is 3, giving bit 3 of Data[1].
                int Q = Math.DivRem(Address - ReadBatch.Start, 8, out R);
                int Value = ReadBatch.Data[Q] >> R;
                Data = Value & 1;
            }
            else if (BitOffset > -1)
            {
                // Each register is two bytes, so register offset n starts at byte 2n. BitArray
                // numbers bits from the lowest bit of its first byte, so with ByteWord on a 2-byte
                // value bit 0 is the register's lowest bit.
                BitArray bitArray = new BitArray( Swap(2 * (Address - ReadBatch.Start), ReadBatch.Data));
                // An offset beyond ByteCount * 8 bits gives 0 instead of throwing.
                if (BitOffset < bitArray.Length) Data = bitArray[BitOffset] ? 1 : 0;
                else Data = 0;
            }
            else if (ModFormat == enumModFormat.Decimal)
            {
                // With Address 5 and Start 3 this reads bytes 4 and 5, or bytes 4 to 7 when
                // ByteCount is 4.
                short Temp = BitConverter.ToInt16(Swap(2 * (Address - ReadBatch.Start), ReadBatch.Data), 0);
                Data = Temp;
            }
            else if (ModFormat == enumModFormat.Float)
            {
                float Temp = BitConverter.ToSingle(Swap(2 * (Address - ReadBatch.Start), ReadBatch.Data), 0);
                Data = Temp;
            }
            else if (ModFormat == enumModFormat.Int32)
            {
                int Temp = BitConverter.ToInt32(Swap(2 * (Address - ReadBatch.Start), ReadBatch.Data), 0);
                Data = Temp;
            }

            // When no branch above matches, Data keeps its old value but Time is still refreshed
            // and Faulted cleared.
            Time = DateTime.Now;
            Faulted = false;
        }
        public byte[] GetData(double Value)
        {
            byte[] B = null;
            if (ModFormat == enumModFormat.Decimal)
            {
                // The casts truncate toward zero, so 3.7 becomes 3 for Decimal and Int32.
                B = BitConverter.GetBytes((short)Value);
            }
            else if (ModFormat == enumModFormat.Float)
            {
                B = BitConverter.GetBytes((float)Value);
            }
            else if (ModFormat == enumModFormat.Int32)
            {
                B = BitConverter.GetBytes((int)Value);
            }
            // Each swap mode is its own inverse, so this puts BitConverter's bytes back into the
            // order SetData reads them in.
            return Swap(0, B);
        }
        public event PropertyChangedEventHandler PropertyChanged;
    } // ModbusItem
}
