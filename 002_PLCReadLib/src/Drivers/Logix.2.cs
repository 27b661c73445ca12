/*
 * Connects to a controller through libplctag, builds a browsable tag tree, and keeps a list of
 * subscribed ReadItems that are read and written in background cycles. Browse fills TVItem
 * children on demand: the controller tag list at the root, then program tags, structure members
 * through MapUDT, or array elements. Tags is changed on the caller's thread by Subscribe,
 * Unsubscribe and CheckItems. ReadAsync and ReadWriteAsync copy Tags and run their operations on
 * the thread pool, sending failures back through the captured context by way of CycleError.
 * ReadSync, WriteSync and PingTest each do one operation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

using PLCReadLib.Data;

using libplctag;
using libplctag.DataTypes.Simple;
using libplctag.DataTypes;

using WPFTools.Controls;
using WPFTools.Tools;
using System.Data;

namespace PLCReadLib.Drivers
{
	public class Logix : INotifyPropertyChanged
	{
		/// <summary>
		/// Failures are reported here with the tag name, a short fault label such as "Logix Read",
		/// and the exception message, rather than being thrown to the caller.
		/// </summary>
		public delegate void ErrorEventHandler(string Tag, string Fault, string Details);
		public event ErrorEventHandler ErrorEvent;

		/// <summary>
		/// Besides IPAddress and RoutePath, ReadWriteAsync raises this with the name "ReadComplete"
		/// to signal that a cycle has finished.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Lookups by name use FirstOrDefault, so only the first item with a given tag is found.
		/// CheckItems subscribes only names that are not yet present.
		/// </summary>
		public List<ReadItem> Tags = new List<ReadItem>();
		/// <summary>
		/// Passed to every connection, and it picks the registry key that the IP address is saved
		/// under.
		/// </summary>
		public PlcType PlcType;

		public TVItem TopItem { get; set; } = null;

		private IPAddress _IPAddress = System.Net.IPAddress.Parse("192.168.5.12");
		public string IPAddress { get { return _IPAddress.ToString(); } 
			// Empty, unchanged and unparsable values are ignored. Items already in Tags keep the
			// address they were subscribed with.
			set { if (!string.IsNullOrEmpty(value) && _IPAddress.ToString() != value && System.Net.IPAddress.TryParse(value, out System.Net.IPAddress newAddress)) {
					_IPAddress = newAddress;

					if (PlcType == PlcType.ControlLogix ) {
						RegistryTools.SetFavIP(IPAddress, "Logix");
					} else if (PlcType == PlcType.Micro800 ) {
						RegistryTools.SetFavIP(IPAddress, "Micro8xx");
					} else if (PlcType == PlcType.Slc500 ) {
						RegistryTools.SetFavIP(IPAddress, "SLC500");
					}

					// The root is relabelled and emptied because its browsed children came from
					// the previous address. TopItem must be set, which the constructor ensures.
					TopItem.Label = _IPAddress.ToString(); TopItem.Items.Clear(); 
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IPAddress")); }
			} }

		private string _RoutePath = "1,0";
		public string RoutePath { get { return _RoutePath; } 
			// An empty string is ignored. The value is used as Path by every later connection.
			set { if (_RoutePath != value && value != "") { _RoutePath = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("RoutePath")); } } }

		/// <summary>
		/// Holds the operations queued by the latest cycle. It is locked so that cycles started
		/// back to back fill it one at a time.
		/// </summary>
		private List<Task> tasks = new List<Task>();
		/// <summary>
		/// The context the last read cycle was started on (the UI's, in the program). The cycle's
		/// errors are raised there, as the other members raise theirs on the caller's thread.
		/// </summary>
		private SynchronizationContext context;

		public Logix()
		{
			TopItem = new TVItem();
			TopItem.Label = IPAddress;
			TopItem.isItem = false;
		}

		public void Browse(TVItem Item)
		{
			try {
				if (Item == TopItem) {
					Item.Items.Clear();
					Tag<TagInfoPlcMapper, TagInfo[]> myTag = new Tag<TagInfoPlcMapper, TagInfo[]>() {
						Gateway = IPAddress,
						Path = RoutePath,
						PlcType = PlcType,
						Protocol = Protocol.ab_eip,
						Name = "@tags",
						Timeout = TimeSpan.FromSeconds(10),
					};

					myTag.Read();

					foreach (TagInfo tag in myTag.Value.Where(t => !t.Name.StartsWith("Cxn") && !t.Name.StartsWith("Task") && !t.Name.StartsWith("Map")).OrderBy(t => t.Name)) {
						TVItem ti = new TVItem();

						// A node is a leaf only when its first dimension is 0 and it is neither a
						// structure nor a program.
						ti.isItem = tag.Dimensions[0] == 0 && !TagIsUdt(tag) && !TagIsProgram(tag, out _);
						ti.PLCTag = tag.Name;
						ti.Label = tag.Name;
						ti.DataType = tag.Type;
						ti.TagInfo = tag;

						TopItem.Items.Add(ti);
					}
				} else {
					if (Item.TagInfo == null) {
						return;
					}

					TagInfo itemInfo = (TagInfo)Item.TagInfo;

					// The prefix is the full tag name. For "Program:Main", the listing is read
					// from "Program:Main.@tags", and a child X gets PLCTag "Program:Main.X".
					if (TagIsProgram(itemInfo, out string progPrefix)) {
						Tag<TagInfoPlcMapper, TagInfo[]> myProg = new Tag<TagInfoPlcMapper, TagInfo[]>() {
							Gateway = IPAddress,
							Path = RoutePath,
							PlcType = PlcType,
							Protocol = Protocol.ab_eip,
							Name = progPrefix + ".@tags",
							Timeout = TimeSpan.FromSeconds(5),
						};
						myProg.Read();

						foreach (TagInfo tag in myProg.Value.Where(t => !t.Name.StartsWith("Cxn") && !t.Name.StartsWith("Map") && !t.Name.StartsWith("Routine")).OrderBy(t => t.Name)) {
							TVItem ti = new TVItem();

							ti.isItem = tag.Dimensions[0] == 0 && !TagIsUdt(tag);
							ti.PLCTag = progPrefix + "." + tag.Name;
							ti.DataType = tag.Type;
							ti.Label = tag.Name;
							ti.TagInfo = tag;

							Item.Items.Add(ti);
						}
					} else if (TagIsUdt(itemInfo) && itemInfo.Dimensions[0] == 0) {
						MapUDT(Item);
					} else if (itemInfo.Dimensions[0] > 0) {
						// The element count comes from the first dimension. For type 0x20D3 it is
						// multiplied by 32, so a dimension of 4 gives 128 children, each keeping
						// type 0x20D3.
						uint ct = itemInfo.Dimensions[0];
						if (Item.DataType == 0x20D3) {
							ct *= 32;
						}
						for (int c = 0; c < ct; c++) {
							TVItem ti = new TVItem();
							ti.isItem = true;
							ti.Label = Item.Label + "[" + c.ToString() + "]";
							ti.PLCTag = Item.PLCTag + "[" + c.ToString() + "]";
							// The listed array types map to element codes with the 0x2000 bit
							// removed, so 0x20C4 becomes 0x00C4. Other non-structure types leave
							// DataType unset.
							if (Item.DataType == 0x20C1) {
								ti.DataType = 0x00c1;
							} else if (Item.DataType == 0x20D3) {
								ti.DataType = 0x20D3;
							} else if (Item.DataType == 0x20C3) {
								ti.DataType = 0x00c3;
							} else if (Item.DataType == 0x20C4) {
								ti.DataType = 0x00c4;
							} else if (Item.DataType == 0x20CA) {
								ti.DataType = 0x00CA;
							} else if (TagIsUdt(itemInfo)) {
								// An element of a structure array is that structure (the array bits
								// cleared), listed with its members.
								ti.DataType = Item.DataType & 0x9FFF;
								ti.isItem = false;
								MapUDT(ti);
							}

							Item.Items.Add(ti);
						}
					}
				}
				return;
			} catch (Exception ex) {
				ErrorEvent?.Invoke(Item.PLCTag, "Browse Error", ex.Message);
				return;
			}
		}

		/// <summary>
		/// Adds the members of a structure, recursing into nested structures and into each element
		/// of a structure array. Field Metadata is used as the element count.
		/// </summary>
		private void MapUDT(TVItem item)
		{
			// The structure id is the low 12 bits of DataType, so 0x82A5 gives 0x2A5 and reads
			// "@udt/677". Each call makes one controller read, and nested structures add one read
			// each.
			int udt = GetUdtId(item.DataType);

			Tag<UdtInfoPlcMapper, UdtInfo> myUdt = new Tag<UdtInfoPlcMapper, UdtInfo>() {
				Gateway = IPAddress,
				Path = RoutePath,
				PlcType = PlcType,
				Protocol = Protocol.ab_eip,
				Name = string.Format("@udt/{0}", udt),
				Timeout = TimeSpan.FromSeconds(2),
			};

			myUdt.Read();

			// Fields with empty names, names starting with ZZZ, or either of the two listed type
			// codes are not shown.
			foreach (UdtFieldInfo t in myUdt.Value.Fields.Where(t => t.Name.Length > 0 && !t.Name.StartsWith("ZZZ") && t.Type != 0x8920 && t.Type!= 0x8FCE)) {
				TVItem ti = new TVItem();
				ti.PLCTag = item.PLCTag + "." + t.Name;
				ti.DataType = t.Type;
				ti.Label = t.Name;

				item.Items.Add(ti);

				ti.isItem = true;

				// Fields of type 0x00c1 always stay leaves. Otherwise, Metadata 3 turns the field
				// into a branch with children Field[0], Field[1] and Field[2].
				if (t.Metadata > 0 && t.Type != 0x00c1) {
					ti.isItem = false;
					for (int c = 0; c < t.Metadata; c++) {
						TVItem ti2 = new TVItem();
						ti2.isItem = true;
						ti2.Label = ti.Label + "[" + c.ToString() + "]";
						ti2.PLCTag = ti.PLCTag + "[" + c.ToString() + "]";

						ti2.DataType = t.Type;

						// An element of a structure array is a structure, listed with its members.
						if (t.Type > 1000) {
							ti2.isItem = false;
							MapUDT(ti2);
						}

						ti.Items.Add(ti2);
					}
				} else if (t.Type > 1000) {
					ti.isItem = false;
					MapUDT(ti);
				}
			}
		}

		private static bool TagIsUdt(TagInfo tag)
		{
			// 0x82A5 has 0x8000 set and 0x1000 clear, so it counts as a structure. Any type with
			// 0x1000 set does not.
			return (tag.Type & 0x8000) != 0 && (tag.Type & 0x1000) == 0;
		}

		private static int GetUdtId(TagInfo tag)
		{
			return tag.Type & 0x0FFF;
		}

		private static int GetUdtId(int DataType)
		{
			return DataType & 0x0FFF;
		}

		private static bool TagIsProgram(TagInfo tag, out string prefix)
		{
			if (tag.Name.StartsWith("Program:")) {
				prefix = tag.Name;
				return true;
			}
			prefix = string.Empty;
			return false;
		}

		public void Unsubscribe()
		{
			// The loop ends because Unsubscribe(ReadItem) removes each item before calling
			// UnSubscribe, so Tags shrinks even when that call fails.
			while (Tags.Count > 0) {
				Unsubscribe(Tags[0]);
			}
		}

		public void Unsubscribe(string tag)
		{
			ReadItem item = Tags.FirstOrDefault(t => t.Tag == tag);
			if (item != null) {
				Unsubscribe(item);
			}
		}

		public void Unsubscribe(ReadItem Item)
		{
			try {
				if (Item == null) {
					return;
				}

				// Removed first, so an item whose UnSubscribe throws still leaves Tags.
				Tags.Remove(Item);

				Item.UnSubscribe();
			} catch (Exception ex) {
				ErrorEvent?.Invoke(Item.Tag, "Logix Unsubscribe", ex.Message);
			}
		}

		/// <summary>
		/// The item joins Tags only after its Subscribe succeeds. An unknown format or an exception
		/// returns false and adds nothing.
		/// </summary>
		public bool Subscribe(string tag, enumFormat Format)
		{
			try {
				if (Format == enumFormat.Unknown) {
					ErrorEvent?.Invoke(tag, "Logix Subscribe", "No format found");
					return false;
				}

				ReadItem ti = new ReadItem(tag, Format);

				ti.Subscribe(IPAddress, RoutePath, PlcType);

				Tags.Add(ti);
				return true;
			} catch (Exception ex) {
				ErrorEvent?.Invoke(tag, "Logix Subscribe", ex.Message);
				return false;
			}
		}

		/// <summary>
		/// NewFormats is read in parallel with NewTags and needs at least as many entries. A failed
		/// subscribe is reported and skipped, so the next call tries it again.
		/// </summary>
		public void CheckItems(List<string> NewTags, List<enumFormat> NewFormats)
		{
			for (int c = 0; c < NewTags.Count; c++) {
				ReadItem exists = Tags.FirstOrDefault(t => t.Tag == NewTags[c]);

				if (exists == null) {
					// Add
					Subscribe(NewTags[c], NewFormats[c]);
				}
			}

			// Remove
			for (int c = Tags.Count - 1; c >= 0; c--) {
				ReadItem bsc = Tags[c];
				if (!NewTags.Contains(bsc.Tag)) {
					Unsubscribe(bsc);
				}
			}
		}

		/// <summary>
		/// Returns immediately. It neither waits for the reads nor raises ReadComplete. Items whose
		/// format is not listed are not queued.
		/// </summary>
		public void ReadAsync()
		{
			string tag = "";
			// Taken on the caller's thread, the one that changes Tags (CheckItems), so the cycle
			// does not enumerate a list that is being changed.
			ReadItem[] items = Tags.ToArray();
			// The last non-null context is kept, so a call from a thread without one still posts
			// errors to the earlier context.
			context = SynchronizationContext.Current ?? context;

			Task.Run(() => {
				try {
					// One cycle at a time fills tasks.
					lock (tasks) {
						tasks.Clear();
						// The flag is cleared before queueing, so an item is not read again until
						// ReadReady is set back. A read that fails reports itself with its tag.
						foreach (ReadItem item in items.Where(t => t.ReadReady)) {
							item.ReadReady = false;
							// Records the item being queued, so an exception thrown while queuing
							// is reported with its tag.
							tag = item.Tag;
							if (item.Format == enumFormat.Bool) {
								tasks.Add(Reported(item.BoolTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if (item.Format == enumFormat.BoolArray) {
								tasks.Add(Reported(item.DintTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if(item.Format == enumFormat.Int ) {
								tasks.Add(Reported(item.IntTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if (item.Format == enumFormat.Dint) {
								tasks.Add(Reported(item.DintTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if (item.Format == enumFormat.Real) {
								tasks.Add(Reported(item.RealTag.ReadAsync(), item.Tag, "Logix Read"));
							}
						}
					}
				} catch (Exception ex) {
					CycleError(tag, "Logix Read", ex.Message);
				}
			});
		}

		/// <summary>
		/// Queues the same reads as ReadAsync, plus writes for items with both WriteReady and
		/// WriteNeeded. It then waits for all of them and raises ReadComplete on the pool thread,
		/// not through context.
		/// </summary>
		public void ReadWriteAsync()
		{
			string tag = "";
			// Taken on the caller's thread, as in ReadAsync.
			ReadItem[] items = Tags.ToArray();
			context = SynchronizationContext.Current ?? context;

			Task.Run(() => {
				try {
					Task[] queued;
					// One cycle at a time fills tasks.
					lock (tasks) {
						tasks.Clear();

						foreach (ReadItem item in items.Where(t => t.ReadReady)) {
							item.ReadReady = false;
							tag = item.Tag;
							if (item.Format == enumFormat.Bool) {
								tasks.Add(Reported(item.BoolTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if (item.Format == enumFormat.BoolArray) {
								tasks.Add(Reported(item.DintTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if (item.Format == enumFormat.Int) {
								tasks.Add(Reported(item.IntTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if (item.Format == enumFormat.Dint) {
								tasks.Add(Reported(item.DintTag.ReadAsync(), item.Tag, "Logix Read"));
							} else if (item.Format == enumFormat.Real) {
								tasks.Add(Reported(item.RealTag.ReadAsync(), item.Tag, "Logix Read"));
							}
						}

						foreach (ReadItem item in items.Where(t => t.WriteReady && t.WriteNeeded)) {
							// An item that is both ReadReady and due for a write is read and
							// written in the same cycle.
							item.ReadReady = false;
							tag = item.Tag;
							if (item.Format == enumFormat.Bool) {
								// The double Value is cast, so fractions are truncated toward
								// zero: 3.7 is written as 3.
								item.BoolTag.Value = (sbyte)item.Value;
								tasks.Add(Reported(item.BoolTag.WriteAsync(), item.Tag, "Logix Write"));
							} else if (item.Format == enumFormat.BoolArray) {
								// The element's bit is set in the word last read; the other bits stay.
								item.DintTag.Value = item.WordWith(item.Value);
								tasks.Add(Reported(item.DintTag.WriteAsync(), item.Tag, "Logix Write"));
							} else if (item.Format == enumFormat.Int) {
								item.IntTag.Value = (short)item.Value;
								tasks.Add(Reported(item.IntTag.WriteAsync(), item.Tag, "Logix Write"));
							} else if (item.Format == enumFormat.Dint) {
								item.DintTag.Value = (int)item.Value;
								tasks.Add(Reported(item.DintTag.WriteAsync(), item.Tag, "Logix Write"));
							} else if (item.Format == enumFormat.Real) {
								item.RealTag.Value = (float)item.Value;
								tasks.Add(Reported(item.RealTag.WriteAsync(), item.Tag, "Logix Write"));
							}
						}
						// The copy is taken inside the lock so that the wait below happens outside
						// it, letting another cycle start filling tasks.
						queued = tasks.ToArray();
					}

					// Raised once the reads and writes have finished; each one that failed has
					// reported itself with its tag.
					Task.WaitAll(queued);
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ReadComplete"));
				} catch (Exception ex) {
					CycleError(tag, "Logix Read", ex.Message);
				}
			});
		}

		/// <summary>
		/// Waits for a queued read or write of Tag and reports its failure with Tag.
		/// </summary>
		private async Task Reported(Task task, string Tag, string Fault)
		{
			try {
				// Because failures are caught here, Task.WaitAll in ReadWriteAsync completes
				// without throwing for individual reads or writes.
				await task;
			} catch (Exception ex) {
				CycleError(Tag, Fault, ex.Message);
			}
		}

		private void CycleError(string Tag, string Fault, string Details)
		{
			// Without a captured context, handlers run on the pool thread that hit the error.
			if (context == null) {
				ErrorEvent?.Invoke(Tag, Fault, Details);
			} else {
				context.Post(_ => ErrorEvent?.Invoke(Tag, Fault, Details), null);
			}
		}

		/// <summary>
		/// Works only for tags already in Tags. It returns 0 both for an unknown tag, with Err
		/// empty, and for a failed read, with Err set, so callers tell them apart by Err.
		/// </summary>
		public double ReadSync(string Tag, out string Err)
		{
			Err = "";

			try {
				ReadItem item = Tags.FirstOrDefault(t => t.Tag == Tag);
				if (item != null) {
					item.ReadSync();
					return item.Value;
				}
			} catch (Exception ex) {
				ErrorEvent?.Invoke(Tag, "Logix Read", ex.Message);
				Err = ex.Message;
			}
			return 0;
		}

		/// <summary>
		/// Uses a temporary connection that is opened, written and closed. The method returns once
		/// the write has completed or failed.
		/// </summary>
		public void WriteSync(string Tag, double value, enumFormat format, out string Err)
		{
			Err = "";

			try {
				// The tag does not need to be subscribed. GetAwaiter().GetResult() blocks the
				// caller and rethrows the task's exception itself rather than an
				// AggregateException, so ex.Message is the driver's message.
				Task.Run(() => {
					ReadItem bsc = new ReadItem(Tag, format);
					bsc.Subscribe(IPAddress, RoutePath, PlcType);
					bsc.Write(value);
					bsc.UnSubscribe();
				}).GetAwaiter().GetResult();
			} catch (Exception ex) {
				ErrorEvent?.Invoke(Tag, "Logix Write", ex.Message);
				Err = ex.Message;
			}
		}

		public bool PingTest()
		{
			try {
				using Ping pingSender = new Ping();

				// Send the ping
				return pingSender.Send(IPAddress, 120).Status == IPStatus.Success;
			} catch { 
				return false; 
			}
		}
	}
}
