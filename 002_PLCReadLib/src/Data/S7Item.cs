namespace PLCReadLib.Data
{
	/// <summary>
	/// One subscribed address of an S7Driver. The driver reads it while ReadReady is set; a failed
	/// read clears the flag unless the connection was lost, and setting it again (for example
	/// after a format change) resumes it.
	/// </summary>
	public class S7Item
	{
		public string Tag { get; }
		public enumFormat DataFormat { get; set; }
		public bool ReadReady { get; set; } = true;

		/// <summary>
		/// The last value read, set before DataReceived reports it.
		/// </summary>
		public double Value { get; set; }

		public S7Item(string tag, enumFormat format)
		{
			Tag = tag;
			DataFormat = format;
		}
	}
}
