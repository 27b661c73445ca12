using libplctag;

using PLCReadLib.Drivers;

using WPFTools.Tools;

namespace PLCReadLib.Data
{
	/// <summary>
	/// The SLC500 tab's connection. It has no browse window; its tab sets the address.
	/// </summary>
	public class SLC500
	{
		private static readonly SLC500 instance = new SLC500();
		public static SLC500 slc500 { get { return instance; } }

		public Logix SLC500Logix { get; } = new Logix() { PlcType = PlcType.Slc500 };

		private SLC500()
		{
			// The favourite address Logix stored for this type; none stored keeps the default.
			SLC500Logix.IPAddress = RegistryTools.GetFavIP("SLC500");
		}
	}
}
