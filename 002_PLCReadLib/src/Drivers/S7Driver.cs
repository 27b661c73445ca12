using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using PLCReadLib.Data;

using S7.Net;

namespace PLCReadLib.Drivers
{
	/// <summary>
	/// Driver for one S7 connection (address, CPU type, rack and slot). Once started it polls its
	/// Tags on a background task while it has any, and reports every value through DataReceived.
	/// S7 has no tag listing, so tags are S7 addresses such as "DB1.DBW2".
	/// </summary>
	public class S7Driver : INotifyPropertyChanged
	{
		public delegate void DataReceivedHandler(S7Driver sender, S7Item item);
		public event DataReceivedHandler DataReceived;

		public delegate void ErrorEventHandler(string Tag, string Fault, string Details);
		public event ErrorEventHandler ErrorEvent;

		public event PropertyChangedEventHandler PropertyChanged;

		public List<S7Item> Tags = new List<S7Item>();

		/// <summary>
		/// Time between polls, and the wait before a failed connect is tried again.
		/// </summary>
		private const int PollTime = 100;
		private const int RetryTime = 2000;

		private Plc plc;
		private Task poll;
		private bool started;
		/// <summary>
		/// The context Start was called on (the UI's, in the program). Poll errors are raised
		/// there, as Subscribe's are.
		/// </summary>
		private SynchronizationContext context;

		// A changed connection setting makes the next poll open a new connection.
		private string _IPAddress = "";
		public string IPAddress { get { return _IPAddress; } set { if (_IPAddress != value) { _IPAddress = value; Changed("IPAddress"); } } }

		private CpuType _CpuType = CpuType.S71500;
		public CpuType CpuType { get { return _CpuType; } set { if (_CpuType != value) { _CpuType = value; Changed("CpuType"); } } }

		private short _Rack = 0;
		public short Rack { get { return _Rack; } set { if (_Rack != value) { _Rack = value; Changed("Rack"); } } }

		private short _Slot = 1;
		public short Slot { get { return _Slot; } set { if (_Slot != value) { _Slot = value; Changed("Slot"); } } }

		private void Changed(string name)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
		}

		public bool Subscribe(string tag, enumFormat format)
		{
			if (format == enumFormat.Unknown) {
				ErrorEvent?.Invoke(tag, "S7 Subscribe", "No format found");
				return false;
			}
			lock (Tags) {
				Tags.Add(new S7Item(tag, format));
			}
			// A driver whose polling ended with its last tag starts again.
			if (started) {
				Start();
			}
			return true;
		}

		public void Unsubscribe(S7Item item)
		{
			if (item == null) {
				return;
			}
			lock (Tags) {
				Tags.Remove(item);
			}
		}

		/// <summary>
		/// Formats is indexed in parallel with NewTags. Tags not yet subscribed are added, and
		/// subscribed tags missing from NewTags are removed.
		/// </summary>
		public void CheckItems(List<string> NewTags, List<enumFormat> Formats)
		{
			for (int c = 0; c < NewTags.Count; c++) {
				if (Tags.FirstOrDefault(t => t.Tag == NewTags[c]) == null) {
					Subscribe(NewTags[c], Formats[c]);
				}
			}
			for (int c = Tags.Count - 1; c >= 0; c--) {
				if (!NewTags.Contains(Tags[c].Tag)) {
					Unsubscribe(Tags[c]);
				}
			}
		}

		/// <summary>
		/// Starts polling unless it runs already. Polling ends, and the connection closes, when the
		/// last tag is removed.
		/// </summary>
		public void Start()
		{
			lock (Tags) {
				started = true;
				context = SynchronizationContext.Current ?? context;
				if (poll == null && Tags.Count > 0) {
					poll = Task.Run(() => Poll());
				}
			}
		}

		private void Poll()
		{
			while (true) {
				List<S7Item> items;
				lock (Tags) {
					if (Tags.Count == 0) {
						poll = null;
						break;
					}
					items = Tags.Where(t => t.ReadReady).ToList();
				}

				Plc p = plc;
				if (p == null || !p.IsConnected || p.IP != IPAddress || p.CPU != CpuType || p.Rack != Rack || p.Slot != Slot) {
					try {
						p?.Close();
						p = new Plc(CpuType, IPAddress, Rack, Slot);
						p.Open();
						plc = p;
					} catch (Exception ex) {
						PollError("", "S7 Connect", ex.Message);
						Thread.Sleep(RetryTime);
						continue;
					}
				}

				foreach (S7Item item in items) {
					item.ReadReady = false;
					try {
						item.Value = ToValue(p.Read(item.Tag), item.DataFormat);
						item.ReadReady = true;
						DataReceived?.Invoke(this, item);
					} catch (Exception ex) {
						PollError(item.Tag, "S7 Read", ex.Message);
						// A read lost with the connection closes it and leaves the item ready, so the
						// next poll connects again and reads it.
						if (!p.IsConnected) {
							item.ReadReady = true;
							p.Close();
							break;
						}
					}
				}
				Thread.Sleep(PollTime);
			}
			plc?.Close();
		}

		private void PollError(string tag, string fault, string details)
		{
			if (context == null) {
				ErrorEvent?.Invoke(tag, fault, details);
			} else {
				context.Post(_ => ErrorEvent?.Invoke(tag, fault, details), null);
			}
		}

		/// <summary>
		/// S7 reads give a bool for a bit, a ushort for a word and a uint for a double word. A word
		/// is a signed Int, a double word a signed Dint or the bits of a Real.
		/// </summary>
		private static double ToValue(object raw, enumFormat format)
		{
			if (format == enumFormat.Bool) {
				return Convert.ToBoolean(raw) ? 1 : 0;
			} else if (format == enumFormat.Int) {
				return unchecked((short)Convert.ToUInt16(raw));
			} else if (format == enumFormat.Dint) {
				return unchecked((int)Convert.ToUInt32(raw));
			} else if (format == enumFormat.Real) {
				return BitConverter.ToSingle(BitConverter.GetBytes(Convert.ToUInt32(raw)), 0);
			}
			throw new ArgumentException("S7 reads no " + format + " values");
		}
	}
}
