using System;
using System.Numerics;
using System.Security.Cryptography;

namespace Mono.Security.Cryptography
{
	/// <summary>
	/// Diffie-Hellman key agreement over the group it is given. Numbers go in and out as unsigned
	/// big-endian bytes; what comes out is as long as p.
	/// </summary>
	public class DiffieHellmanManaged : IDisposable
	{
		private BigInteger p_;
		private BigInteger g_;
		private BigInteger x_;
		private int size_;

		/// <summary>
		/// l is the length of the private value in bits; 0 takes one bit less than p. The last
		/// argument is kept for the callers, who pass false, and changes nothing.
		/// </summary>
		public DiffieHellmanManaged(byte[] p, byte[] g, int l, bool unused)
		{
			p_ = new BigInteger(p, true, true);
			g_ = new BigInteger(g, true, true);
			size_ = p.Length;
			int bits = l > 0 ? l : (int)p_.GetBitLength() - 1;
			byte[] x = RandomNumberGenerator.GetBytes((bits + 7) / 8);
			x[0] &= (byte)(0xFF >> (8 * x.Length - bits));
			x_ = new BigInteger(x, true, true);
		}

		public byte[] CreateKeyExchange()
		{
			return ToBytes(BigInteger.ModPow(g_, x_, p_));
		}

		public byte[] DecryptKeyExchange(byte[] keyEx)
		{
			return ToBytes(BigInteger.ModPow(new BigInteger(keyEx, true, true), x_, p_));
		}

		public void Dispose()
		{
			x_ = BigInteger.Zero;
		}

		private byte[] ToBytes(BigInteger n)
		{
			byte[] value = n.ToByteArray(true, true);
			byte[] padded = new byte[size_];
			value.CopyTo(padded, size_ - value.Length);
			return padded;
		}
	}
}
