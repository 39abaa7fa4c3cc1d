namespace ADCHNET.Utilities
{
	/// <summary>
	/// ADC's base32: the RFC 4648 alphabet without padding.
	/// </summary>
	public class Base32
	{
		public static string Encode(byte[] data)
		{
			return SimpleBase.Base32.Rfc4648.Encode(data, false);
		}

		public static byte[] Decode(string data)
		{
			return SimpleBase.Base32.Rfc4648.Decode(data);
		}
	}
}
