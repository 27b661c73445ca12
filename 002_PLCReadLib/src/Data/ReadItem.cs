using System;
using System.Text.RegularExpressions;

using libplctag;
using libplctag.DataTypes.Simple;

namespace PLCReadLib.Data
{
	/// <summary>
	/// One subscribed tag of a Logix driver. It owns the libplctag tag of its format (only that one
	/// is set) and keeps its own flags: a finished read sets ReadReady back and raises ReadEvent with
	/// the new value, and a finished write clears WriteNeeded.
	/// </summary>
	public class ReadItem
	{
		public delegate void ReadEventHandler(ReadItem Item);
		public event ReadEventHandler ReadEvent;

		public string Tag { get; }
		public enumFormat Format { get; }

		public Tag<SintPlcMapper, sbyte> BoolTag { get; private set; }
		/// <summary>
		/// Also carries a boolean array element: element n is bit n % 32 of DINT word n / 32.
		/// </summary>
		public Tag<DintPlcMapper, int> DintTag { get; private set; }
		public Tag<IntPlcMapper, short> IntTag { get; private set; }
		public Tag<RealPlcMapper, float> RealTag { get; private set; }

		/// <summary>
		/// An item with a write pending is not ready to read: the read would share the tag, and
		/// could overwrite the value before it is written.
		/// </summary>
		private bool _ReadReady;
		public bool ReadReady { get { return _ReadReady && !WriteNeeded; } set { _ReadReady = value; } }
		public bool WriteReady { get; private set; }
		public bool WriteNeeded { get; private set; }

		/// <summary>
		/// The last value read. Setting it asks for a write of the new value on the driver's next
		/// ReadWriteAsync.
		/// </summary>
		private double _Value;
		public double Value { get { return _Value; } set { _Value = value; WriteNeeded = true; } }

		private ITag tag;
		private int bit;

		public ReadItem(string tag, enumFormat format)
		{
			Tag = tag;
			Format = format;
		}

		/// <summary>
		/// Opens the tag and reads it once, so an undefined tag throws here. Path is null for a
		/// Micro800.
		/// </summary>
		public void Subscribe(string ip, string path, PlcType plcType)
		{
			string name = Tag;
			if (Format == enumFormat.BoolArray) {
				Match m = Regex.Match(Tag, @"^(.+)\[(\d+)\]$");
				if (!m.Success) throw new ArgumentException("A boolean array tag needs an element index", Tag);
				int n = int.Parse(m.Groups[2].Value);
				name = m.Groups[1].Value + "[" + (n / 32) + "]";
				bit = n % 32;
			}

			if (Format == enumFormat.Bool) {
				tag = BoolTag = Open<SintPlcMapper, sbyte>(name, ip, path, plcType);
			} else if (Format == enumFormat.Int) {
				tag = IntTag = Open<IntPlcMapper, short>(name, ip, path, plcType);
			} else if (Format == enumFormat.Real) {
				tag = RealTag = Open<RealPlcMapper, float>(name, ip, path, plcType);
			} else if (Format == enumFormat.Dint || Format == enumFormat.BoolArray) {
				tag = DintTag = Open<DintPlcMapper, int>(name, ip, path, plcType);
			} else {
				throw new ArgumentException("No format found", Tag);
			}

			tag.Read();
			WriteReady = true;
		}

		public void UnSubscribe()
		{
			ReadReady = false;
			WriteReady = false;
			tag?.Dispose();
			tag = null;
			BoolTag = null;
			DintTag = null;
			IntTag = null;
			RealTag = null;
		}

		/// <summary>
		/// Reads the tag now; Value holds the result when this returns, unless a write is pending.
		/// </summary>
		public void ReadSync()
		{
			tag.Read();
		}

		/// <summary>
		/// Writes value now, cast to the tag's width. A boolean array element changes only its bit:
		/// the word is read first.
		/// </summary>
		public void Write(double value)
		{
			if (Format == enumFormat.Bool) {
				BoolTag.Value = (sbyte)value;
			} else if (Format == enumFormat.BoolArray) {
				DintTag.Read();
				DintTag.Value = WordWith(value);
			} else if (Format == enumFormat.Int) {
				IntTag.Value = (short)value;
			} else if (Format == enumFormat.Dint) {
				DintTag.Value = (int)value;
			} else if (Format == enumFormat.Real) {
				RealTag.Value = (float)value;
			}
			tag.Write();
			_Value = value;
		}

		/// <summary>
		/// The DINT word last read or written, with this boolean array element's bit set to value.
		/// </summary>
		public int WordWith(double value)
		{
			return value != 0 ? DintTag.Value | (1 << bit) : DintTag.Value & ~(1 << bit);
		}

		private Tag<M, T> Open<M, T>(string name, string ip, string path, PlcType plcType) where M : IPlcMapper<T>, new()
		{
			Tag<M, T> t = new Tag<M, T>() {
				Gateway = ip,
				Path = path,
				PlcType = plcType,
				Protocol = Protocol.ab_eip,
				Name = name,
				Timeout = TimeSpan.FromSeconds(5),
			};
			t.ReadCompleted += Tag_ReadCompleted;
			t.WriteCompleted += Tag_WriteCompleted;
			return t;
		}

		/// <summary>
		/// A failed read sets ReadReady back too, so the item is tried again on the next cycle, but
		/// raises no ReadEvent. A read that completes while a write is pending keeps Value, the value
		/// to be written.
		/// </summary>
		private void Tag_ReadCompleted(object sender, TagEventArgs e)
		{
			if (e.Status == Status.Ok && !WriteNeeded) {
				if (Format == enumFormat.Bool) {
					_Value = BoolTag.Value != 0 ? 1 : 0;
				} else if (Format == enumFormat.BoolArray) {
					_Value = (DintTag.Value >> bit) & 1;
				} else if (Format == enumFormat.Int) {
					_Value = IntTag.Value;
				} else if (Format == enumFormat.Dint) {
					_Value = DintTag.Value;
				} else if (Format == enumFormat.Real) {
					_Value = RealTag.Value;
				}
			}
			ReadReady = true;
			if (e.Status == Status.Ok) {
				ReadEvent?.Invoke(this);
			}
		}

		/// <summary>
		/// A failed write keeps WriteNeeded, so the write is tried again on the next cycle.
		/// </summary>
		private void Tag_WriteCompleted(object sender, TagEventArgs e)
		{
			if (e.Status == Status.Ok) {
				WriteNeeded = false;
			}
			ReadReady = true;
		}
	}
}
