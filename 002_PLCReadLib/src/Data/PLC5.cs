using libplctag;

using PLCReadLib.Drivers;

namespace PLCReadLib.Data
{
	/// <summary>
	/// The PLC5 tab's connection. It has no browse window; its tab sets the address.
	/// </summary>
	public class PLC5
	{
		private static readonly PLC5 instance = new PLC5();
		public static PLC5 plc5 { get { return instance; } }

		public Logix PLC5Logix { get; } = new Logix() { PlcType = PlcType.Plc5 };

		private PLC5() { }
	}
}
