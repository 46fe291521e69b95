using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace Mono.Security.Cryptography
{
	/// <summary>
	/// RC4 as a SymmetricAlgorithm, its keystream made by BouncyCastle's RC4Engine. Mode, block
	/// size and IV are there for the callers' sake and RC4 does not use them; a transform XORs its
	/// input with the keystream, continuing from call to call.
	/// </summary>
	public class ARC4Managed : SymmetricAlgorithm
	{
		public ARC4Managed()
		{
			LegalKeySizesValue = new KeySizes[] { new KeySizes(40, 2048, 8) };
			LegalBlockSizesValue = new KeySizes[] { new KeySizes(64, 64, 0) };
			KeySizeValue = 128;
			BlockSizeValue = 64;
			FeedbackSizeValue = 64;
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new KeystreamTransform(rgbKey);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return new KeystreamTransform(rgbKey);
		}

		public override void GenerateKey()
		{
			KeyValue = RandomNumberGenerator.GetBytes(KeySizeValue / 8);
		}

		public override void GenerateIV()
		{
			IVValue = new byte[BlockSizeValue / 8];
		}

		private class KeystreamTransform : ICryptoTransform
		{
			private RC4Engine engine_ = new RC4Engine();

			public KeystreamTransform(byte[] key)
			{
				engine_.Init(true, new KeyParameter(key));
			}

			public int InputBlockSize { get { return 1; } }
			public int OutputBlockSize { get { return 1; } }
			public bool CanTransformMultipleBlocks { get { return true; } }
			public bool CanReuseTransform { get { return false; } }

			public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
			{
				engine_.ProcessBytes(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
				return inputCount;
			}

			public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
			{
				byte[] output = new byte[inputCount];
				TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
				return output;
			}

			public void Dispose()
			{
			}
		}
	}
}
