// Stand-in for the libplctag package (a PLC is a device): an in-memory controller per gateway
// address and the tag object that reads and writes it. Only the members PLCReadLib calls, written
// from its callers. A test defines the controller's tags, structures and values through Controller.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using libplctag.DataTypes;

namespace libplctag
{
	public enum PlcType { ControlLogix, Plc5, Slc500, Micro800 }

	public enum Protocol { ab_eip }

	public enum Status { Ok, ErrorNotFound, ErrorNotAllowed }

	public class LibPlcTagException : Exception
	{
		public Status Status { get; }

		public LibPlcTagException(Status status, string name) : base(status + ": " + name)
		{
			Status = status;
		}
	}

	public class TagEventArgs : EventArgs
	{
		public Status Status { get; }

		public TagEventArgs(Status status) { Status = status; }
	}

	/// <summary>
	/// Turns the controller's data at a tag name into a value of T and back.
	/// </summary>
	public interface IPlcMapper<T>
	{
		T Decode(Controller plc, string name);
		void Encode(Controller plc, string name, T value);
	}

	/// <summary>
	/// The untyped side of a tag, for holders that keep tags of several value types.
	/// </summary>
	public interface ITag : IDisposable
	{
		void Read();
		void Write();
	}

	/// <summary>
	/// One tag on the controller at Gateway. ReadCompleted and WriteCompleted are raised after
	/// every attempt, with the status; a failed attempt also throws.
	/// </summary>
	public class Tag<M, T> : ITag where M : IPlcMapper<T>, new()
	{
		private readonly M mapper = new M();
		private bool disposed;

		public event EventHandler<TagEventArgs> ReadCompleted;
		public event EventHandler<TagEventArgs> WriteCompleted;

		public string Gateway { get; set; }
		public string Path { get; set; }
		public PlcType PlcType { get; set; }
		public Protocol Protocol { get; set; }
		public string Name { get; set; }
		public TimeSpan Timeout { get; set; }
		public T Value { get; set; }

		public void Read()
		{
			Attempt(() => Value = mapper.Decode(Controller.Get(Gateway), Name), ReadCompleted);
		}

		public void Write()
		{
			Attempt(() => mapper.Encode(Controller.Get(Gateway), Name, Value), WriteCompleted);
		}

		public Task ReadAsync() { return Task.Run(() => Read()); }

		public Task WriteAsync() { return Task.Run(() => Write()); }

		public void Dispose() { disposed = true; }

		private void Attempt(Action action, EventHandler<TagEventArgs> completed)
		{
			if (disposed) throw new ObjectDisposedException(Name);
			Status status = Status.Ok;
			try {
				action();
			} catch (LibPlcTagException ex) {
				status = ex.Status;
				throw;
			} finally {
				completed?.Invoke(this, new TagEventArgs(status));
			}
		}
	}

	/// <summary>
	/// The in-memory controller at one gateway address. It starts empty. Listed tags are kept per
	/// scope ("" for the controller, "Program:X" for a program); values are kept per address, an
	/// array holding one value per element.
	/// </summary>
	public class Controller
	{
		private static readonly Dictionary<string, Controller> controllers = new Dictionary<string, Controller>();

		private readonly Dictionary<string, List<TagInfo>> listings = new Dictionary<string, List<TagInfo>>();
		private readonly Dictionary<int, UdtInfo> udts = new Dictionary<int, UdtInfo>();
		private readonly Dictionary<string, double[]> values = new Dictionary<string, double[]>();

		public static Controller Get(string gateway)
		{
			lock (controllers) {
				if (!controllers.TryGetValue(gateway, out Controller plc)) {
					plc = new Controller();
					controllers[gateway] = plc;
				}
				return plc;
			}
		}

		public void Clear()
		{
			lock (this) { listings.Clear(); udts.Clear(); values.Clear(); }
		}

		/// <summary>
		/// Defines a tag. A name "Program:X.Tag" is listed in program X, which is then listed at the
		/// controller scope with type 0. The first dimension gives the element count of an array.
		/// </summary>
		public void AddTag(string name, ushort type, params uint[] dimensions)
		{
			lock (this) {
				uint[] dims = dimensions.Concat(new uint[3]).Take(3).ToArray();
				string scope = "";
				string listed = name;
				if (name.StartsWith("Program:") && name.Contains(".")) {
					scope = name.Substring(0, name.IndexOf('.'));
					listed = name.Substring(scope.Length + 1);
					if (!Listing("").Any(t => t.Name == scope)) {
						Listing("").Add(new TagInfo { Name = scope, Type = 0, Dimensions = new uint[3] });
					}
				}
				Listing(scope).Add(new TagInfo { Name = listed, Type = type, Dimensions = dims });
				values[name] = new double[Math.Max(1, dims[0])];
			}
		}

		public void AddUdt(ushort id, string name, params UdtFieldInfo[] fields)
		{
			lock (this) { udts[id] = new UdtInfo { Name = name, Fields = fields }; }
		}

		/// <summary>
		/// Sets the value at an address: a tag, an element "Tag[n]" of an array tag, or any other
		/// address (for example a structure member "Tag.Member"), which this defines.
		/// </summary>
		public void SetValue(string address, double value)
		{
			lock (this) {
				if (TryResolve(address, out double[] data, out int index)) {
					data[index] = value;
				} else {
					values[address] = new[] { value };
				}
			}
		}

		/// <summary>
		/// The value at an address; an undefined address throws ErrorNotFound.
		/// </summary>
		public double GetValue(string address)
		{
			lock (this) {
				if (!TryResolve(address, out double[] data, out int index)) throw new LibPlcTagException(Status.ErrorNotFound, address);
				return data[index];
			}
		}

		internal void Write(string address, double value)
		{
			lock (this) {
				if (!TryResolve(address, out double[] data, out int index)) throw new LibPlcTagException(Status.ErrorNotFound, address);
				data[index] = value;
			}
		}

		/// <summary>
		/// "@tags" lists the controller scope, "Program:X.@tags" the tags of program X.
		/// </summary>
		internal TagInfo[] ListTags(string name)
		{
			lock (this) {
				string scope = name == "@tags" ? "" : name.EndsWith(".@tags") ? name.Substring(0, name.Length - 6) : null;
				if (scope == null || !listings.TryGetValue(scope, out List<TagInfo> list)) throw new LibPlcTagException(Status.ErrorNotFound, name);
				return list.ToArray();
			}
		}

		/// <summary>
		/// "@udt/N" gives structure N.
		/// </summary>
		internal UdtInfo GetUdt(string name)
		{
			lock (this) {
				Match m = Regex.Match(name, @"^@udt/(\d+)$");
				if (!m.Success || !udts.TryGetValue(int.Parse(m.Groups[1].Value), out UdtInfo udt)) throw new LibPlcTagException(Status.ErrorNotFound, name);
				return udt;
			}
		}

		private List<TagInfo> Listing(string scope)
		{
			if (!listings.TryGetValue(scope, out List<TagInfo> list)) {
				list = new List<TagInfo>();
				listings[scope] = list;
			}
			return list;
		}

		private bool TryResolve(string address, out double[] data, out int index)
		{
			index = 0;
			if (values.TryGetValue(address, out data)) return true;
			Match m = Regex.Match(address, @"^(.+)\[(\d+)\]$");
			return m.Success && values.TryGetValue(m.Groups[1].Value, out data) && (index = int.Parse(m.Groups[2].Value)) < data.Length;
		}
	}
}
