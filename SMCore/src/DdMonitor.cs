using System;
using System.Threading;

namespace SM_Core
{
	/// <summary>
	/// using(DdMonitor.Lock(obj)) holds the monitor of obj until the returned object is disposed.
	/// </summary>
	public static class DdMonitor
	{
		public static IDisposable Lock(object obj)
		{
			Monitor.Enter(obj);
			return new Holder(obj);
		}

		private sealed class Holder : IDisposable
		{
			private object m_obj;

			public Holder(object obj)
			{
				m_obj = obj;
			}

			public void Dispose()
			{
				if(m_obj != null)
				{
					Monitor.Exit(m_obj);
					m_obj = null;
				}
			}
		}
	}
}
