/*
 * Stream cipher in output feedback style. An all-zero block is encrypted in CBC mode, so each
 * keystream block is the encryption of the previous output, starting from the IV. Data is XORed
 * with that keystream, so encryption and decryption are the same call. The position in the current
 * keystream block carries over between calls, so consecutive Transform calls continue one stream.
 */
using System;
using System.Security.Cryptography;

namespace Proxy.Mono.Transport.Security
{
	public class SymmetricTransformOFB
	{
		private ICryptoTransform encryptor_;
		private int block_size_;
		private byte[] ofb_tmp_block;
		private byte[] ofb_zero_block;
		private int ofb_tmp_block_pos = -1;
		
		public SymmetricTransformOFB(SymmetricAlgorithm algo)
		{
			algo.Mode = CipherMode.CBC;
			encryptor_ = algo.CreateEncryptor();
			block_size_ = algo.BlockSize / 8;
			ofb_tmp_block = new byte[block_size_];
			ofb_zero_block = new byte[block_size_];
			Array.Clear(ofb_zero_block, 0, ofb_zero_block.Length);
			ofb_tmp_block_pos = -1;
		}
		
		public void Transform(byte[] inBuf, byte[] outBuf)
		{
			Transform(inBuf, 0, inBuf.Length, outBuf, 0);
		}

		public void Transform(byte[] inBuf, int inOffset, int inCount, byte[] outBuf, int outOffset)
		{
			int inPos = 0;
			while ( inPos < inCount )
			{
				// A new keystream block is made only at the start or once the current one is used
				// up. With 16-byte blocks, a 20-byte call consumes one full block plus 4 bytes,
				// and the next call resumes at position 4.
				if( ofb_tmp_block_pos == -1 || ofb_tmp_block_pos == block_size_ )
				{
					encryptor_.TransformBlock(
						ofb_zero_block, 0, block_size_,
						ofb_tmp_block, 0);
					ofb_tmp_block_pos = 0;
				}
				while( inPos < inCount && ofb_tmp_block_pos < block_size_ )
				{
					outBuf[outOffset + inPos] =
						(byte)(inBuf[inOffset + inPos] ^ ofb_tmp_block[ofb_tmp_block_pos]);
					inPos++;
					ofb_tmp_block_pos++;
				}
			}
		}
	}
}
