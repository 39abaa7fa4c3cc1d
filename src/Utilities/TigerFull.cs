/*
 * Adapts a Bouncy Castle Tiger digest to .NET's HashAlgorithm: HashCore streams each input block
 * into the one digest field, HashFinal writes its result, and Initialize resets it so the instance
 * can hash again.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;

namespace ADCHNET.Utilities
{
	/// <summary>
	/// The 192 bit Tiger hash. The digest computes the standard three passes only.
	/// </summary>
	public class TigerFull : HashAlgorithm
	{
		private TigerDigest mDigest = new TigerDigest();

		public TigerFull() : this(3) {}

		public TigerFull(int passes)
		{
			if (passes != 3)
			{
				throw new NotSupportedException("Tiger is only supported with 3 passes.");
			}

			// HashSize is counted in bits, so 192 bits matches the 24-byte array that HashFinal
			// sizes from the digest.
			HashSizeValue = 192;
		}

		public override void Initialize()
		{
			mDigest.Reset();
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			mDigest.BlockUpdate(array, ibStart, cbSize);
		}

		protected override byte[] HashFinal()
		{
			byte[] hash = new byte[mDigest.GetDigestSize()];
			mDigest.DoFinal(hash, 0);
			return hash;
		}
	}
}
