/*
 * Plain mutable value types that hold 2D, 3D and quaternion components as public fields, with no
 * arithmetic or conversions of their own.
 */
namespace SM_Core
{
	public struct Vector3f
	{
		public float X;
		public float Y;
		public float Z;
	}

	public struct Vector3i
	{
		public int X;
		public int Y;
		public int Z;
	}

	public struct Vector2f
	{
		public float X;
		public float Y;
	}

	public struct Vector2i
	{
		public int X;
		public int Y;
	}

	public struct Quaternion
	{
		public float X;
		public float Y;
		public float Z;
		public float W;
	}
}
