using System;
using System.Collections.Generic;

namespace SM_NetworkCore
{
	public class IpAddresComparer : EqualityComparer<IpAddres>
	{
		public IpAddresComparer()
		{
		}

		public override bool Equals(IpAddres ip1, IpAddres ip2)
		{
			// Goes through the string form, which IpAddres.Equals matches too.
			if(ip1.Equals(ip2.ToString()))
			{
				return true;
			}

			else
			{
				return false;
			}
		}

		public override int GetHashCode(IpAddres ip)
		{
			return ip.GetHashCode();
		}
	}
}
