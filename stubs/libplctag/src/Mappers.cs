// Stand-in for the libplctag package: the mappers PLCReadLib uses and the listing types they give.
// Written from PLCReadLib's callers over the in-memory Controller of Tag.cs.
using System;

namespace libplctag.DataTypes
{
	public class TagInfo
	{
		public string Name { get; set; }
		public ushort Type { get; set; }
		public uint[] Dimensions { get; set; }
	}

	public class UdtFieldInfo
	{
		public string Name { get; set; }
		public ushort Type { get; set; }
		/// <summary>
		/// The element count of an array field.
		/// </summary>
		public ushort Metadata { get; set; }
	}

	public class UdtInfo
	{
		public string Name { get; set; }
		public UdtFieldInfo[] Fields { get; set; }
	}

	/// <summary>
	/// Reads a tag listing ("@tags", "Program:X.@tags"). Listings are read-only.
	/// </summary>
	public class TagInfoPlcMapper : IPlcMapper<TagInfo[]>
	{
		public TagInfo[] Decode(Controller plc, string name) { return plc.ListTags(name); }

		public void Encode(Controller plc, string name, TagInfo[] value) { throw new LibPlcTagException(Status.ErrorNotAllowed, name); }
	}

	/// <summary>
	/// Reads a structure definition ("@udt/N"). Definitions are read-only.
	/// </summary>
	public class UdtInfoPlcMapper : IPlcMapper<UdtInfo>
	{
		public UdtInfo Decode(Controller plc, string name) { return plc.GetUdt(name); }

		public void Encode(Controller plc, string name, UdtInfo value) { throw new LibPlcTagException(Status.ErrorNotAllowed, name); }
	}
}

namespace libplctag.DataTypes.Simple
{
	/// <summary>
	/// A number of one width: the controller's value is cast to T on a read, and T's value is
	/// stored on a write.
	/// </summary>
	public abstract class NumberPlcMapper<T> : IPlcMapper<T>
	{
		private readonly Func<double, T> fromValue;
		private readonly Func<T, double> toValue;

		protected NumberPlcMapper(Func<double, T> fromValue, Func<T, double> toValue)
		{
			this.fromValue = fromValue;
			this.toValue = toValue;
		}

		public T Decode(Controller plc, string name) { return fromValue(plc.GetValue(name)); }

		public void Encode(Controller plc, string name, T value) { plc.Write(name, toValue(value)); }
	}

	public class SintPlcMapper : NumberPlcMapper<sbyte> { public SintPlcMapper() : base(v => (sbyte)v, v => v) { } }

	public class IntPlcMapper : NumberPlcMapper<short> { public IntPlcMapper() : base(v => (short)v, v => v) { } }

	public class DintPlcMapper : NumberPlcMapper<int> { public DintPlcMapper() : base(v => (int)v, v => v) { } }

	public class RealPlcMapper : NumberPlcMapper<float> { public RealPlcMapper() : base(v => (float)v, v => v) { } }
}
