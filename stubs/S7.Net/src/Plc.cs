// Stand-in for the S7.Net PLC library (a PLC is a device): a connection object over an in-memory
// area per PLC address. Only the members PLCReadLib calls, written from its callers. A test puts a
// PLC at an address, fills its area and drops its connections through PlcMemory.
using System;
using System.Collections.Generic;

namespace S7.Net
{
	public enum CpuType { S7200 = 0, S7300 = 10, S7400 = 20, S71200 = 30, S71500 = 40 }

	public class PlcException : Exception
	{
		public PlcException(string message) : base(message) { }
	}

	/// <summary>
	/// The memory of the PLC at one address: a value per S7 address ("DB1.DBX0.0" a bool,
	/// "DB1.DBW2" a ushort, "DB1.DBD4" a uint, as S7 reads give them). It starts empty.
	/// </summary>
	public class PlcMemory
	{
		private static readonly Dictionary<string, PlcMemory> plcs = new Dictionary<string, PlcMemory>();
		private readonly Dictionary<string, object> area = new Dictionary<string, object>();
		private int connections;

		/// <summary>
		/// The PLC at ip, which is created (and so answers a connect) on the first call.
		/// </summary>
		public static PlcMemory Get(string ip)
		{
			lock (plcs) {
				if (!plcs.TryGetValue(ip, out PlcMemory plc)) {
					plc = new PlcMemory();
					plcs[ip] = plc;
				}
				return plc;
			}
		}

		internal static PlcMemory Find(string ip)
		{
			lock (plcs) {
				return plcs.TryGetValue(ip, out PlcMemory plc) ? plc : null;
			}
		}

		/// <summary>
		/// Ends every open connection to this PLC, as a network fault does; a new Open connects.
		/// </summary>
		public void DropConnections()
		{
			lock (area) { connections++; }
		}

		internal int Connections { get { lock (area) { return connections; } } }

		public void SetValue(string address, object value)
		{
			lock (area) { area[address] = value; }
		}

		internal object Read(string address)
		{
			lock (area) {
				if (!area.TryGetValue(address, out object value)) throw new PlcException("Address " + address + " not found");
				return value;
			}
		}
	}

	public class Plc
	{
		private PlcMemory memory;
		private int connection;

		public CpuType CPU { get; }
		public string IP { get; }
		public short Rack { get; }
		public short Slot { get; }

		public bool IsConnected { get { return memory != null; } }

		public Plc(CpuType cpu, string ip, short rack, short slot)
		{
			CPU = cpu;
			IP = ip;
			Rack = rack;
			Slot = slot;
		}

		public void Open()
		{
			memory = PlcMemory.Find(IP) ?? throw new PlcException("No PLC answers at " + IP);
			connection = memory.Connections;
		}

		public void Close() { memory = null; }

		public object Read(string address)
		{
			PlcMemory m = memory ?? throw new PlcException("Not connected");
			if (m.Connections != connection) {
				memory = null;
				throw new PlcException("Connection lost");
			}
			return m.Read(address);
		}
	}
}
