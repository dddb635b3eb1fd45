/*
 * Byte-at-a-time BaseCrypto transforms whose key changes after every byte, so each output byte
 * depends on all earlier bytes.
 */
namespace SM_NetworkCore
{
	public class SimpleEncryptor : BaseCrypto{
		public SimpleEncryptor(byte[] key) : base(key){ }

		protected override byte DoByte(byte bFrom)
		{
			byte bTo = BaseCrypto.Multiply257((byte)(bFrom + currentKey), currentKey);
			// The key is updated from plain byte plus cipher byte, the same sum the decryptor
			// computes, so both keys stay in step from an equal start.
			currentKey = BaseCrypto.Multiply257((byte)(bFrom + bTo), currentKey);

			return bTo;
		}
	}

	public class SimpleDecryptor : BaseCrypto{
		public SimpleDecryptor(byte[] key) : base(key){ }
		protected override byte DoByte(byte bFrom)
		{
			byte bTo = (byte)(BaseCrypto.Multiply257(bFrom, BaseCrypto.Complement257(currentKey)) - currentKey);
			currentKey = BaseCrypto.Multiply257((byte)(bFrom + bTo), currentKey);
			
			return bTo;
		}
	}
}
