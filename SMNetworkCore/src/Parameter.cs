/*
 * Pairs a raw byte array with a one-byte type tag. The alias names a dictionary from int keys to
 * these values.
 */
using PacketBodyDict = System.Collections.Generic.Dictionary<int, SM_NetworkCore.Parameter>;

namespace SM_NetworkCore
{
	using System;
	using System.Collections.Generic;

	public struct Parameter{
		public Parameter(byte[] content, byte type){
			this.content = content;
			Type = type;
		}
		public byte Type;
		public byte[] content;
	}
}
