namespace PLCReadLib.Data
{
	/// <summary>
	/// How a tag's value is read. Unknown is the default, so a pen with no format yet can be told
	/// apart.
	/// </summary>
	public enum enumFormat
	{
		Unknown,
		Bool,
		BoolArray,
		Int,
		Dint,
		Real
	}

	public static class Format
	{
		/// <summary>
		/// The format of a controller type code: 0xC1 BOOL, 0xC3 INT, 0xC4 DINT, 0xCA REAL and
		/// 0x20D3 (an element of a boolean array). Any other code is Unknown.
		/// </summary>
		public static enumFormat GetFormat(ushort dataType)
		{
			switch (dataType) {
				case 0x00C1: return enumFormat.Bool;
				case 0x20D3: return enumFormat.BoolArray;
				case 0x00C3: return enumFormat.Int;
				case 0x00C4: return enumFormat.Dint;
				case 0x00CA: return enumFormat.Real;
				default: return enumFormat.Unknown;
			}
		}
	}
}
