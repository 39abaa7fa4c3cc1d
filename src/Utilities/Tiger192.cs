/*
 * Exposes TigerFull under this name, passing an optional pass count to it.
 */
namespace ADCHNET.Utilities
{
	public class Tiger192 : TigerFull
	{
		public Tiger192() {}

		public Tiger192(int passes) : base(passes) {}
	}
}
