using System;

namespace SM_NetworkCore
{
	/// <summary>
	/// DescContainer puts the commands that carry this attribute first, by ascending order.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class AssemblyIndexOrderAttribute : Attribute
	{
		public AssemblyIndexOrderAttribute(int assemblyIndexOrder)
		{
			this.AssemblyIndexOrder = assemblyIndexOrder;
		}

		public int AssemblyIndexOrder { get; private set; }
	}
}
