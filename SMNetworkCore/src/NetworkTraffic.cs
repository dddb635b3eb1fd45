/*
 * Tracks traffic three ways: running totals of packets and bytes sent and received,
 * per-command-type counts in a dictionary keyed by Type, and two queues of (time, bytes) entries.
 * Tick advances an internal clock and drops queue entries older than the window, so the bandwidth
 * getters average only recent bytes. Without regular Tick calls the queues keep growing and every
 * new entry gets the same timestamp.
 */
using HashT = System.Collections.Generic.Dictionary<System.Type, SM_NetworkCore.NetworkTraffic.CmdTraffic>;

namespace SM_NetworkCore
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using SM_Core;
	
	
	public class NetworkTraffic{
		public class CmdTraffic{
			public int m_receivedCount;
			public int m_receivedBytes;
			public int m_sendedCount;
			public int m_sendedBytes;
			/// <summary>
			/// Set to DateTime.Now on each send or receive of this type, and left at its default
			/// for entries created only by GetTraffic.
			/// </summary>
			public System.DateTime m_updateTime;
		};

		private int m_bytesSended = 0;
		private int m_bytesRecieved = 0;
		private int m_packetsSended = 0;
		private int m_packetsRecieved = 0;

		private HashT m_descTraffic = null;

		/// <summary>
		/// Sum of all Tick deltas rather than wall-clock time, and used to stamp every queue entry.
		/// </summary>
		private float m_time = 0;
		/// <summary>
		/// Window length in deltaTime units and also the bandwidth divisor: 10240 bytes in the
		/// window gives 2048, shown as "2 KBytes / sec".
		/// </summary>
		private float m_bandwidthTime = 5.0f;
		private Queue<KeyValuePair<float, int>> m_bandwidthInTimeline = null;
		private Queue<KeyValuePair<float, int>> m_bandwidthOutTimeline = null;

		public NetworkTraffic(){
			m_descTraffic = new HashT ();
			m_bandwidthInTimeline = new Queue<KeyValuePair<float, int>>();
			m_bandwidthOutTimeline = new Queue<KeyValuePair<float, int>>();
		}

		public void Tick(float deltaTime){
			m_time += deltaTime;

			ClearBandwidth (m_bandwidthInTimeline);
			ClearBandwidth (m_bandwidthOutTimeline);
		}

		public void PacketSended(Type cmdType, int byteCount){
			// The queue and the dictionary are locked separately, so a reader can see a packet in
			// one before the other.
			using (DdMonitor.Lock(m_bandwidthOutTimeline)) {
				m_bandwidthOutTimeline.Enqueue(new KeyValuePair<float, int>(m_time, byteCount));
			}

			using (DdMonitor.Lock(m_descTraffic)) {
				CmdTraffic traffic;
				if (m_descTraffic.ContainsKey (cmdType)) {
					traffic = m_descTraffic [cmdType];
				} else {
					traffic = new CmdTraffic();
					m_descTraffic.Add (cmdType, traffic);
				}

				++traffic.m_sendedCount;
				traffic.m_sendedBytes += byteCount;
				traffic.m_updateTime = DateTime.Now;

				++m_packetsSended;
				m_bytesSended += byteCount;
			}
		}

		public void PacketReceived(Type cmdType, int byteCount){
			using (DdMonitor.Lock(m_bandwidthInTimeline)) {
				m_bandwidthInTimeline.Enqueue(new KeyValuePair<float, int>(m_time, byteCount));
			}

			using (DdMonitor.Lock(m_descTraffic)) {
				CmdTraffic traffic;
				if (m_descTraffic.ContainsKey (cmdType)) {
					traffic = m_descTraffic [cmdType];
				} else {
					traffic = new CmdTraffic();
					m_descTraffic.Add (cmdType, traffic);
				}
				
				++traffic.m_receivedCount;
				traffic.m_receivedBytes += byteCount;
				traffic.m_updateTime = DateTime.Now;

				++m_packetsRecieved;
				m_bytesRecieved += byteCount;
			}
		}
		
		public string GetSendedInfo()
		{
			return "Sended: "+m_packetsSended+" packets ("+ConvertBytes(m_bytesSended)+")";
		}
		
		public string GetRecievedInfo()
		{
			return "Received: "+m_packetsRecieved+" packets ("+ConvertBytes(m_bytesRecieved)+")";
		}

		public string GetBandwidthInInfo(){
			int sumBandwidth = 0;
			using (DdMonitor.Lock(m_bandwidthInTimeline)) {
				// The integer sum is divided by the float window and then truncated back to int.
				sumBandwidth = (int)(m_bandwidthInTimeline.Sum(pair => pair.Value)/m_bandwidthTime);
			}
			return ConvertBytes(sumBandwidth) + " / sec";
		}
		
		public string GetBandwidthOutInfo(){
			int sumBandwidth = 0;
			using (DdMonitor.Lock(m_bandwidthOutTimeline)) {
				sumBandwidth = (int)(m_bandwidthOutTimeline.Sum(pair => pair.Value)/m_bandwidthTime);
			}
			return ConvertBytes(sumBandwidth) + " / sec";
		}
		
		/// <summary>
		/// An unknown type gets a new empty entry stored in the dictionary. The live shared object
		/// is returned, so its fields can still change after the lock is released.
		/// </summary>
		public CmdTraffic GetTraffic(Type cmdType)
		{
			CmdTraffic ret;
			using (DdMonitor.Lock (m_descTraffic)) {
				if (m_descTraffic.ContainsKey (cmdType)) {
					ret = m_descTraffic [cmdType];
				} else {
					ret = new CmdTraffic();
					m_descTraffic.Add (cmdType, ret);
				}
			}

			return ret;
		}
		
		private void ClearBandwidth(Queue<KeyValuePair<float, int>> bandwidthTimeline){
			using (DdMonitor.Lock(bandwidthTimeline)) {
				while (true) {
					// Entries are enqueued in m_time order, so removal stops at the first one
					// still inside the window. An entry exactly m_bandwidthTime old stays.
					if (bandwidthTimeline.Count > 0 && m_time - bandwidthTimeline.First().Key > m_bandwidthTime) {
						bandwidthTimeline.Dequeue ();
					}else{
						break;
					}
				}
			}
		}

		/// <summary>
		/// The 1024 boundaries choose the unit: 1536 gives "1.5 KBytes" and 1048576 gives "1
		/// MBytes".
		/// </summary>
		private string ConvertBytes(int bytes){
			if (bytes < 1024) {
				return bytes+" Bytes";
			} else {
				int KByte = 1024;
				int MByte = KByte*KByte;
				if(bytes < MByte){
					float KBytes = (float)bytes / KByte;
					return Math.Round(KBytes, 2)+" KBytes";
				}else{
					float MBytes = (float)bytes / MByte;
					return Math.Round(MBytes, 2)+" MBytes";
				}
			}
		}
	};
}
