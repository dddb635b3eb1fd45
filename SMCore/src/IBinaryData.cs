using System.IO;

namespace SM_Core
{
	/// <summary>
	/// Data that writes itself to a BinaryWriter and reads itself back in the same order.
	/// </summary>
	public interface IBinaryData
	{
		void WriteTo(BinaryWriter writer);

		void ReadFrom(BinaryReader reader);
	}

	public static class BinaryDataExt
	{
		public static void Write(this BinaryWriter writer, IBinaryData data)
		{
			data.WriteTo(writer);
		}
	}
}
