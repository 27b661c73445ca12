using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using libplctag;
using libplctag.DataTypes;

using PLCReadLib.Data;
using PLCReadLib.Drivers;

using S7.Net;

using WPFTools.Controls;
using WPFTools.Tools;

using Xunit;

namespace PLCReadLibTests
{
	/// <summary>
	/// Logix and ReadItem over the libplctag stand-in's controller at 127.0.0.1, which every test
	/// empties first (so these tests run one at a time).
	/// </summary>
	[Collection("PLCReadLib")]
	public class PLCReadLibLogixTests
	{
		private const string IP = "127.0.0.1";
		private readonly Controller plc = Controller.Get(IP);
		/// <summary>
		/// Filled by every Logix made through NewLogix, so tests can assert exact error counts and
		/// texts.
		/// </summary>
		private readonly List<string> errors = new List<string>();

		public PLCReadLibLogixTests()
		{
			// Emptied first so tags left by earlier tests do not show up in browse results or
			// reads.
			plc.Clear();
		}

		private Logix NewLogix()
		{
			Logix logix = new Logix();
			logix.IPAddress = IP;
			logix.ErrorEvent += (tag, fault, details) => errors.Add(tag + "|" + fault + "|" + details);
			return logix;
		}

		private static TVItem Child(TVItem item, string label)
		{
			// Single fails the test if the label is absent or appears twice.
			return item.Items.Single(t => t.Label == label);
		}

		[Fact]
		public void BrowseTopHidesSystemNamesAndMarksBranches()
		{
			// Per GetFormatMapsTypeCodes below, 0xCA is Real and 0xC4 is Dint. The assertions show
			// that the Cxn_, Task_ and Map: names are hidden and that Program:Main.Count appears
			// as one Program:Main branch.
			plc.AddTag("Speed", 0xCA);
			plc.AddTag("Cxn_Standard", 0xC4);
			plc.AddTag("Task_Main", 0xC4);
			plc.AddTag("Map:Local", 0xC4);
			plc.AddTag("Arr", 0x20C4, 4);
			plc.AddTag("Motor", 0x8123);
			plc.AddTag("Program:Main.Count", 0xC4);
			Logix logix = NewLogix();

			logix.Browse(logix.TopItem);

			// Labels come back sorted by name, not in the order the tags were added.
			Assert.Equal(new[] { "Arr", "Motor", "Program:Main", "Speed" }, logix.TopItem.Items.Select(t => t.Label));
			Assert.Equal(new[] { false, false, false, true }, logix.TopItem.Items.Select(t => t.isItem));
			Assert.Equal(0xCA, Child(logix.TopItem, "Speed").DataType);
			Assert.Empty(errors);
		}

		[Fact]
		public void BrowseProgramListsItsTagsWithPrefix()
		{
			plc.AddTag("Program:Main.Count", 0xC4);
			plc.AddTag("Program:Main.Routine_1", 0xC4);
			plc.AddTag("Program:Main.Hist", 0x20CA, 2);
			Logix logix = NewLogix();
			logix.Browse(logix.TopItem);
			TVItem prog = Child(logix.TopItem, "Program:Main");

			logix.Browse(prog);

			// Routine_1 is left out, and the program's tags keep the full Program:Main. prefix in
			// PLCTag; the array Hist is a branch while Count is a leaf.
			Assert.Equal(new[] { "Program:Main.Count", "Program:Main.Hist" }, prog.Items.Select(t => t.PLCTag));
			Assert.Equal(new[] { true, false }, prog.Items.Select(t => t.isItem));
		}

		[Fact]
		public void BrowseUdtMapsFieldsArraysAndNestedStructures()
		{
			plc.AddTag("Motor", 0x8123);
			// The fields cover the mapping rules. ZZZ_Bits and the unnamed field are dropped. Hist
			// with Metadata 3 becomes a branch of three elements. Run with Metadata 2 stays a
			// leaf. Drive, whose type refers to the DriveType structure added next, becomes a
			// branch.
			plc.AddUdt(0x123, "MotorType",
				new UdtFieldInfo { Name = "Speed", Type = 0xCA },
				new UdtFieldInfo { Name = "Hist", Type = 0xC4, Metadata = 3 },
				new UdtFieldInfo { Name = "Run", Type = 0xC1, Metadata = 2 },
				new UdtFieldInfo { Name = "ZZZ_Bits", Type = 0xC2 },
				new UdtFieldInfo { Name = "", Type = 0xC4 },
				new UdtFieldInfo { Name = "Drive", Type = 0x8124 });
			plc.AddUdt(0x124, "DriveType", new UdtFieldInfo { Name = "Amps", Type = 0xCA });
			Logix logix = NewLogix();
			logix.Browse(logix.TopItem);
			TVItem motor = Child(logix.TopItem, "Motor");

			logix.Browse(motor);

			Assert.Equal(new[] { "Speed", "Hist", "Run", "Drive" }, motor.Items.Select(t => t.Label));
			Assert.Equal(new[] { true, false, true, false }, motor.Items.Select(t => t.isItem));
			Assert.Equal(new[] { "Motor.Hist[0]", "Motor.Hist[1]", "Motor.Hist[2]" }, Child(motor, "Hist").Items.Select(t => t.PLCTag));
			// Nested structure members are addressed with dotted paths from the top tag.
			Assert.Equal("Motor.Drive.Amps", Child(motor, "Drive").Items.Single().PLCTag);
		}

		[Fact]
		public void BrowseArraysOfStructuresGiveStructureElementsWithIndexedMembers()
		{
			// Motors holds two MotorType structures, and every level of the path carries its own
			// index, down to Motors[1].Drives[1].Amps.
			plc.AddTag("Motors", 0xA123, 2);
			plc.AddUdt(0x123, "MotorType",
				new UdtFieldInfo { Name = "Speed", Type = 0xCA },
				new UdtFieldInfo { Name = "Drives", Type = 0x8124, Metadata = 2 });
			plc.AddUdt(0x124, "DriveType", new UdtFieldInfo { Name = "Amps", Type = 0xCA });
			Logix logix = NewLogix();
			logix.Browse(logix.TopItem);
			TVItem motors = Child(logix.TopItem, "Motors");

			logix.Browse(motors);

			Assert.Equal(new[] { "Motors[0]", "Motors[1]" }, motors.Items.Select(t => t.PLCTag));
			TVItem motor = motors.Items[1];
			Assert.False(motor.isItem);
			Assert.Equal(new[] { "Motors[1].Speed", "Motors[1].Drives" }, motor.Items.Select(t => t.PLCTag));
			TVItem drive = Child(motor, "Drives").Items[1];
			Assert.False(drive.isItem);
			Assert.Equal("Motors[1].Drives[1].Amps", drive.Items.Single().PLCTag);
		}

		[Fact]
		public void BrowseArrayGivesElementsAndBoolArrayGives32PerWord()
		{
			plc.AddTag("Arr", 0x20C4, 3);
			plc.AddTag("Bits", 0x20D3, 2);
			Logix logix = NewLogix();
			logix.Browse(logix.TopItem);
			TVItem arr = Child(logix.TopItem, "Arr");
			TVItem bits = Child(logix.TopItem, "Bits");

			logix.Browse(arr);
			logix.Browse(bits);

			Assert.Equal(new[] { "Arr[0]", "Arr[1]", "Arr[2]" }, arr.Items.Select(t => t.PLCTag));
			Assert.All(arr.Items, t => Assert.Equal(0xC4, t.DataType));
			// Bits with 2 words yields 64 elements, Bits[0] to Bits[63], each keeping the
			// BoolArray type 0x20D3, unlike Arr, whose elements take 0xC4.
			Assert.Equal(64, bits.Items.Count);
			Assert.Equal("Bits[63]", bits.Items.Last().PLCTag);
			Assert.All(bits.Items, t => Assert.Equal(0x20D3, t.DataType));
		}

		[Fact]
		public void SubscribeWithUnknownFormatFailsWithError()
		{
			plc.AddTag("Speed", 0xCA);
			Logix logix = NewLogix();

			// The Unknown format is refused before any tag is created, so Tags stays empty and a
			// single error is raised.
			Assert.False(logix.Subscribe("Speed", enumFormat.Unknown));

			Assert.Empty(logix.Tags);
			Assert.Equal("Speed|Logix Subscribe|No format found", errors.Single());
		}

		[Fact]
		public void SubscribeOfUndefinedTagFailsWithError()
		{
			Logix logix = NewLogix();

			Assert.False(logix.Subscribe("Nothing", enumFormat.Dint));

			Assert.Empty(logix.Tags);
			// StartsWith because the details text goes on after the status name.
			Assert.StartsWith("Nothing|Logix Subscribe|ErrorNotFound", errors.Single());
		}

		[Fact]
		public void CheckItemsAddsNewTagsAndRemovesOthers()
		{
			plc.AddTag("A", 0xC4);
			plc.AddTag("B", 0xC4);
			Logix logix = NewLogix();
			logix.Subscribe("A", enumFormat.Dint);

			// The two lists pair tags with formats by position; A is unsubscribed because it is
			// absent, B is added, and Missing fails to subscribe, giving the one error.
			logix.CheckItems(new List<string> { "B", "Missing" }, new List<enumFormat> { enumFormat.Dint, enumFormat.Dint });

			Assert.Equal("B", logix.Tags.Single().Tag);
			Assert.Single(errors);
		}

		[Fact]
		public void ReadSyncReturnsTheControllersValue()
		{
			plc.AddTag("Level", 0xCA);
			Logix logix = NewLogix();
			logix.Subscribe("Level", enumFormat.Real);
			// The value is set after Subscribe, so ReadSync must fetch it from the controller to
			// return 42.25.
			plc.SetValue("Level", 42.25);

			Assert.Equal(42.25, logix.ReadSync("Level", out string err));
			// Success leaves err as the empty string, not null.
			Assert.Equal("", err);
		}

		[Fact]
		public void IPAddressChangeClearsTreeAndStoresFavouritePerType()
		{
			// Favourites are kept per type: with PlcType Micro800 the key used is Micro8xx, so
			// only that entry changes and the Logix entry keeps 127.0.0.2.
			RegistryTools.SetFavIP("127.0.0.2", "Logix");
			RegistryTools.SetFavIP("127.0.0.2", "Micro8xx");
			Logix logix = new Logix() { PlcType = PlcType.Micro800 };
			// A stale child shows that setting IPAddress empties the tree and relabels the root.
			logix.TopItem.Items.Add(new TVItem("Old", "Old", true));

			logix.IPAddress = IP;

			Assert.Empty(logix.TopItem.Items);
			Assert.Equal(IP, logix.TopItem.Label);
			Assert.Equal(IP, RegistryTools.GetFavIP("Micro8xx"));
			Assert.Equal("127.0.0.2", RegistryTools.GetFavIP("Logix"));
		}

		[Fact]
		public void ReadAsyncCompletionSetsReadReadyAndRaisesBoolArrayBit()
		{
			plc.AddTag("Bits", 0x20D3, 2);
			Logix logix = NewLogix();
			logix.Subscribe("Bits[37]", enumFormat.BoolArray);
			ReadItem item = logix.Tags.Single();
			var reads = new ConcurrentQueue<double>();
			item.ReadEvent += read => reads.Enqueue(read.Value);
			// Bits[37] lies in word 37 / 32 = 1 at bit 37 % 32 = 5, so setting Bits[1] to 1 << 5
			// makes the item read 1.
			plc.SetValue("Bits[1]", 1 << 5);

			// ReadAsync returns before the read finishes; ReadEvent fires on completion, and
			// ReadReady is set by the time the wait ends.
			logix.ReadAsync();

			Assert.True(SpinWait.SpinUntil(() => reads.Count > 0, 5000));
			Assert.Equal(1, reads.Single());
			Assert.True(item.ReadReady);
		}

		[Fact]
		public void ReadCyclesReportAFailedTagAndReadCompleteFollowsTheReads()
		{
			plc.AddTag("Good", 0xC4);
			plc.AddTag("Bad", 0xC4);
			Logix logix = NewLogix();
			logix.Subscribe("Good", enumFormat.Dint);
			logix.Subscribe("Bad", enumFormat.Dint);
			// Both tags are subscribed while they exist, then the controller is emptied and only
			// Good restored, so every later read of Bad fails while Good succeeds.
			plc.Clear();
			plc.AddTag("Good", 0xC4);
			var completed = new ConcurrentQueue<double>();
			// Single below shows one notification across both cycles, raised after the second read
			// and carrying its value 5.
			logix.PropertyChanged += (sender, e) => completed.Enqueue(logix.Tags[0].Value);

			logix.ReadAsync();
			// Bad counts as ReadReady even though its read failed.
			Assert.True(SpinWait.SpinUntil(() => errors.Count == 1 && logix.Tags.All(t => t.ReadReady), 5000));
			plc.SetValue("Good", 5);
			logix.ReadWriteAsync();

			// Errors are raised on the caller's context, so they may come after ReadComplete.
			Assert.True(SpinWait.SpinUntil(() => completed.Count > 0 && errors.Count == 2, 5000));
			Assert.Equal(5, completed.Single());
			// Each cycle reports Bad once, with the same fault and details.
			Assert.Equal(new[] { "Bad|Logix Read|ErrorNotFound: Bad", "Bad|Logix Read|ErrorNotFound: Bad" }, errors);
		}

		[Fact]
		public void ReadWriteAsyncWritesCastValueAndClearsWriteNeeded()
		{
			plc.AddTag("Count", 0xC3);
			Logix logix = NewLogix();
			logix.Subscribe("Count", enumFormat.Int);
			ReadItem item = logix.Tags.Single();
			// Setting Value marks the item for writing; ReadWriteAsync writes it and clears
			// WriteNeeded when done.
			item.Value = 3.7;
			Assert.True(item.WriteNeeded);

			logix.ReadWriteAsync();

			Assert.True(SpinWait.SpinUntil(() => !item.WriteNeeded, 5000));
			// The controller holds 3, not 4: the Int write truncates 3.7.
			Assert.Equal(3, plc.GetValue("Count"));
		}

		[Fact]
		public void ReadWriteAsyncSetsOnlyTheBitAndAPendingWriteKeepsItsValue()
		{
			plc.AddTag("Bits", 0x20D3, 2);
			plc.SetValue("Bits[1]", 0xF0);
			Logix logix = NewLogix();
			logix.Subscribe("Bits[33]", enumFormat.BoolArray);
			ReadItem item = logix.Tags.Single();
			item.Value = 1;

			// ReadSync returns the pending value 1 while WriteNeeded is set, although bit 1 of the
			// controller's 0xF0 is clear.
			Assert.Equal(1, logix.ReadSync("Bits[33]", out _));
			logix.ReadWriteAsync();

			Assert.True(SpinWait.SpinUntil(() => !item.WriteNeeded, 5000));
			// Bits[33] is bit 33 - 32 = 1 of word 1; writing 1 sets it in 0xF0, giving 0xF2, and
			// leaves the upper four bits as they were.
			Assert.Equal(0xF2, plc.GetValue("Bits[1]"));
		}

		[Fact]
		public void WriteSyncOfBoolArrayElementChangesOnlyItsBitAndOfMissingTagFails()
		{
			plc.AddTag("Bits", 0x20D3, 2);
			plc.SetValue("Bits[1]", 1);
			Logix logix = NewLogix();

			// Bits[37] is bit 5 of word 1, so the word goes from 1 to 1 + 32 = 33; the test waits
			// for that value instead of checking it at once.
			logix.WriteSync("Bits[37]", 1, enumFormat.BoolArray, out string err);

			Assert.True(SpinWait.SpinUntil(() => plc.GetValue("Bits[1]") == 33, 5000));
			Assert.Equal("", err);
			logix.WriteSync("Nothing", 1, enumFormat.Dint, out err);
			// A failed write fills err and raises ErrorEvent with the same text as details.
			Assert.Equal("ErrorNotFound: Nothing", err);
			Assert.Equal("Nothing|Logix Write|ErrorNotFound: Nothing", errors.Single());
		}

		[Fact]
		public void GetFormatMapsTypeCodes()
		{
			Assert.Equal(enumFormat.Bool, Format.GetFormat(0xC1));
			Assert.Equal(enumFormat.Int, Format.GetFormat(0xC3));
			Assert.Equal(enumFormat.Dint, Format.GetFormat(0xC4));
			Assert.Equal(enumFormat.Real, Format.GetFormat(0xCA));
			Assert.Equal(enumFormat.BoolArray, Format.GetFormat(0x20D3));
			// Codes outside the mapped set, including the structure type 0x8123, give Unknown.
			Assert.Equal(enumFormat.Unknown, Format.GetFormat(0xC2));
			Assert.Equal(enumFormat.Unknown, Format.GetFormat(0x8123));
		}
	}

	/// <summary>
	/// S7Driver over the S7.Net stand-in's PLC at 127.0.0.1.
	/// </summary>
	[Collection("PLCReadLib")]
	public class PLCReadLibS7Tests
	{
		private readonly PlcMemory memory = PlcMemory.Get("127.0.0.1");
		private readonly S7Driver s7 = new S7Driver() { IPAddress = "127.0.0.1" };
		/// <summary>
		/// Keyed by tag, so a later poll overwrites an earlier value and Count is the number of
		/// distinct tags seen.
		/// </summary>
		private readonly ConcurrentDictionary<string, double> data = new ConcurrentDictionary<string, double>();
		/// <summary>
		/// Concurrent because the handlers can run off the test thread while the test reads these
		/// collections.
		/// </summary>
		private readonly ConcurrentQueue<string> errors = new ConcurrentQueue<string>();

		public PLCReadLibS7Tests()
		{
			s7.DataReceived += (sender, item) => data[item.Tag] = item.Value;
			s7.ErrorEvent += (tag, fault, details) => errors.Enqueue(tag + "|" + fault);
		}

		[Fact]
		public void PollDeliversConvertedValues()
		{
			// 0xFFFE read as Int is -2 in 16-bit two's complement, and DB1.DBD4 holds the raw bits
			// of 1.5f.
			memory.SetValue("DB1.DBW0", (ushort)0xFFFE);
			memory.SetValue("DB1.DBD4", BitConverter.ToUInt32(BitConverter.GetBytes(1.5f), 0));
			memory.SetValue("DB1.DBX8.0", true);
			s7.Subscribe("DB1.DBW0", enumFormat.Int);
			s7.Subscribe("DB1.DBD4", enumFormat.Real);
			s7.Subscribe("DB1.DBX8.0", enumFormat.Bool);

			s7.Start();

			Assert.True(SpinWait.SpinUntil(() => data.Count == 3, 5000));
			// Empties the subscription before the values are compared.
			s7.CheckItems(new List<string>(), new List<enumFormat>());
			Assert.Equal(-2, data["DB1.DBW0"]);
			Assert.Equal(1.5, data["DB1.DBD4"]);
			Assert.Equal(1, data["DB1.DBX8.0"]);
		}

		[Fact]
		public void CheckItemsAddsAndRemovesAndUnknownFormatIsRefused()
		{
			s7.Subscribe("MW10", enumFormat.Int);
			// Unsubscribe(null) must not throw; MW10 is gone after CheckItems because the new list
			// omits it.
			s7.Unsubscribe(null);

			s7.CheckItems(new List<string> { "MW12", "MW14" }, new List<enumFormat> { enumFormat.Dint, enumFormat.Unknown });

			Assert.Equal("MW12", s7.Tags.Single().Tag);
			// MW14 with the Unknown format is refused and reported as S7 Subscribe, while MW12 as
			// Dint is accepted.
			Assert.Equal("MW14|S7 Subscribe", errors.Single());
		}

		[Fact]
		public void LostConnectionRecoversAndBadAddressStopsItsItem()
		{
			memory.SetValue("DB1.DBW0", (ushort)1);
			s7.Subscribe("DB1.DBW0", enumFormat.Int);
			// DB9 holds no value in the memory, so its reads fail. ReadReady staying false and a
			// single DB9 error across all cycles show the item is not read again.
			s7.Subscribe("DB9.DBW0", enumFormat.Int);
			S7Item bad = s7.Tags.Last();
			s7.Start();
			Assert.True(SpinWait.SpinUntil(() => data.ContainsKey("DB1.DBW0") && errors.Contains("DB9.DBW0|S7 Read"), 5000));

			// The dropped connection makes the next read of DB1.DBW0 fail; the new value 2
			// arriving afterwards shows the driver recovers.
			memory.DropConnections();
			Assert.True(SpinWait.SpinUntil(() => errors.Contains("DB1.DBW0|S7 Read"), 5000));
			memory.SetValue("DB1.DBW0", (ushort)2);

			Assert.True(SpinWait.SpinUntil(() => data["DB1.DBW0"] == 2, 5000));
			s7.CheckItems(new List<string>(), new List<enumFormat>());
			Assert.False(bad.ReadReady);
			Assert.Single(errors, "DB9.DBW0|S7 Read");
		}
	}
}
