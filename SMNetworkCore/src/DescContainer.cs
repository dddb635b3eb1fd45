/*
 * Builds an ordered list of the CmdDesc subclasses found in the assembly of the concrete container
 * type. Types marked with AssemblyIndexOrderAttribute come first, ordered by that index. The
 * remaining types follow, sorted by name. StartId is set only through the protected constructor,
 * so only subclasses create containers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SM_NetworkCore
{
	public class DescContainer
	{
		protected DescContainer(int startId)
		{
			this.StartId = startId;
		}

		public List<Type> GetDescriptions()
		{
			var sorted = new List<Type>();

			// GetType() returns the runtime subclass, so the scan covers the subclass's assembly.
			List<Type> assembleTypes = this.GetType().Assembly.GetTypes().Where(c => c.IsSubclassOf(typeof(CmdDesc))).ToList();

			var order = new List<KeyValuePair<Type, int>>();
			foreach(Type type in assembleTypes)
			{
				var indAtr = Attribute.GetCustomAttribute(type, typeof(AssemblyIndexOrderAttribute)) as AssemblyIndexOrderAttribute;
				if(indAtr != null)
				{
					order.Add(new KeyValuePair<Type, int>(type, indAtr.AssemblyIndexOrder));
				}
			}

			this.Sort(order);

			sorted.AddRange(order.Select(c => c.Key));

			var onlyDesc = assembleTypes.Where(c => !sorted.Contains(c)).ToList();

			// Ordinal comparison puts uppercase names first, so "Zed" sorts before "abc".
			onlyDesc.Sort((x, y) => String.Compare(x.Name, y.Name, StringComparison.Ordinal));

			sorted.AddRange(onlyDesc);

			return sorted;
		}

		/// <summary>
		/// Insertion sort. The strict "&gt;" keeps equal indices in discovery order, so indices 3,
		/// 1, 3 become 1, 3, 3 with the two 3s unswapped.
		/// </summary>
		private void Sort(List<KeyValuePair<Type, int>> list)
		{
			for(int i = 0; i < list.Count; i++)
			{
				KeyValuePair<Type, int> key = list[i];
				int j = i - 1;
				while(j >= 0 && list[j].Value > key.Value)
				{
					list[j + 1] = list[j];
					j--;
				}
				list[j + 1] = key;
			}
		}

		public int StartId { get; private set; }
	}
}
