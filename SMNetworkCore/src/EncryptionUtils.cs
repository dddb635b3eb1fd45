/*
 * Returns random bytes from a shared RNGCryptoServiceProvider, optionally with a one-byte length
 * prefix.
 */
using System.Security.Cryptography;

namespace SM_NetworkCore
{
	public class EncryptionUtils
	{
		private static RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();

		public static byte[] GetRandomBytes(int length, bool addByte)
		{
			// With addByte, length 16 gives 17 bytes where bytes[0] = 16.
			if(addByte && length > 255)
				throw new System.ArgumentException("Length must be 1 byte <256");

			var bytes = new byte[length + (addByte ? 1 : 0)];
			rng.GetBytes(bytes);

			if(addByte)
				bytes[0] = (byte)length;

			return bytes;
		}
	}
}
