namespace SM_NetworkCore
{
	/// <summary>
	/// Stream cipher base: every byte goes through DoByte, which may change currentKey, so an
	/// encryptor and a decryptor made from the same key stay in step.
	/// </summary>
	public abstract class BaseCrypto
	{
		protected byte currentKey;

		protected BaseCrypto(byte[] key)
		{
			currentKey = 0;
			if(key != null)
			{
				foreach(byte b in key)
				{
					currentKey = (byte)(currentKey + b);
				}
			}
		}

		protected abstract byte DoByte(byte bFrom);

		/// <summary>
		/// Runs the buffer through DoByte in order and returns the result as a new array.
		/// </summary>
		public byte[] DoBytes(byte[] data)
		{
			var result = new byte[data.Length];
			for(int i = 0; i < data.Length; i++)
			{
				result[i] = DoByte(data[i]);
			}
			return result;
		}

		/// <summary>
		/// Multiplication modulo 257, where byte b stands for b + 1, so no factor is ever zero.
		/// </summary>
		public static byte Multiply257(byte a, byte b)
		{
			return (byte)((a + 1) * (b + 1) % 257 - 1);
		}

		/// <summary>
		/// The inverse of b under Multiply257: Multiply257(Multiply257(x, b), Complement257(b)) == x.
		/// </summary>
		public static byte Complement257(byte b)
		{
			// 257 is prime, so (b + 1) ^ 255 is the inverse of b + 1 modulo 257.
			int result = 1;
			int factor = b + 1;
			for(int power = 255; power > 0; power >>= 1)
			{
				if((power & 1) != 0)
				{
					result = result * factor % 257;
				}
				factor = factor * factor % 257;
			}
			return (byte)(result - 1);
		}
	}
}
