/*
 * Round-trips the shared data types through DataWriter/DataReader, through
 * BinaryWriter/BinaryReader and through the reflection-based DataCollector. It also checks
 * IpAddres parsing and comparison, the random-byte and simple encryption helpers, the
 * NetworkTraffic counters and the Windows Phone placeholders. ReaderOf turns a writer's bytes into
 * a fresh reader. Host and Player build fixed sample values, so a value that was written and the
 * one read back can be compared through their ToString(StringBuilder) text. Each test reads values
 * back in the same order it wrote them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SM_Core;
using SM_NetworkCore;
using SMNotificationsWP8;
using Xunit;

namespace SM.Tests
{
	public class DataTests
	{
		public DataTests()
		{
			TestCommands.Load();
		}

		private static DataReader ReaderOf(DataWriter writer)
		{
			var reader = new DataReader();
			reader.Init(writer.GetBytes());
			return reader;
		}

		private static HostInfo Host()
		{
			return new HostInfo { HostName = "arena", Guid = "g-1", PlayersCount = 2, PlayersLimit = 8, IpAddres = IpAddres.Parse("10.1.2.3"), Port = 7777, GameType = 3, ArenaType = 4 };
		}

		private static PlayerInfo Player()
		{
			return new PlayerInfo { Id = 5, MpuId = 6, Token = "t", Name = "Ann", AOFLevel = 7, FamePoints = 8, Platform = PlayerInfo.PlatformType.IOS, CurrentState = PlayerInfo.State.Loaded, CurrentGameSate = PlayerInfo.GameState.Respawn };
		}

		private static void AssertSamePlayer(PlayerInfo expected, PlayerInfo actual)
		{
			// Players are compared by their ToString text, so a field that ToString leaves out
			// goes unchecked.
			Assert.Equal(expected.ToString(new System.Text.StringBuilder()).ToString(), actual.ToString(new System.Text.StringBuilder()).ToString());
		}

		[Fact]
		public void DataWriterAndReaderRoundTrip()
		{
			var writer = new DataWriter();
			writer.Write(true);
			writer.Write((byte)200);
			writer.Write((sbyte)-5);
			writer.Write((short)-300);
			writer.Write((ushort)60000);
			writer.Write(1.25f);
			writer.Write(-70000);
			writer.Write(4000000000u);
			// -1L << 40 is a negative long that needs more than 32 bits, so GetLong must bring
			// back the upper half as well.
			writer.Write(-1L << 40);
			// The é makes the string round trip cover a non-ASCII character.
			writer.Write("héllo");
			writer.Write(new Vector3f { X = 1, Y = 2, Z = 3 });
			writer.Write(new Vector3i { X = -1, Y = -2, Z = -3 });
			writer.Write(new Vector2f { X = 0.5f, Y = 1.5f });
			writer.Write(new Vector2i { X = 9, Y = 10 });
			writer.Write(new Quaternion { X = 1, Y = 0, Z = 0, W = 0.5f });
			writer.Write(new List<byte> { 1, 2, 3 });
			writer.Write(Host());
			writer.Write(IpAddres.Parse("192.168.0.1"));

			DataReader reader = ReaderOf(writer);
			Assert.True(reader.GetBool());
			Assert.Equal(200, reader.GetByte());
			Assert.Equal(-5, reader.GetSByte());
			Assert.Equal(-300, reader.GetShort());
			Assert.Equal(60000, reader.GetUShort());
			Assert.Equal(1.25f, reader.GetFloat());
			Assert.Equal(-70000, reader.GetInt());
			Assert.Equal(4000000000u, reader.GetUInt());
			Assert.Equal(-1L << 40, reader.GetLong());
			Assert.Equal("héllo", reader.GetString());
			Assert.Equal(new Vector3f { X = 1, Y = 2, Z = 3 }, reader.GetVector3f());
			Assert.Equal(new Vector3i { X = -1, Y = -2, Z = -3 }, reader.GetVector3i());
			Assert.Equal(new Vector2f { X = 0.5f, Y = 1.5f }, reader.GetVector2f());
			Assert.Equal(new Vector2i { X = 9, Y = 10 }, reader.GetVector2i());
			Assert.Equal(new Quaternion { X = 1, Y = 0, Z = 0, W = 0.5f }, reader.GetQuaternion());
			Assert.Equal(new List<byte> { 1, 2, 3 }, reader.GetByteList());
			HostInfo host = reader.GetHostInfo();
			Assert.Equal(Host().ToString(new System.Text.StringBuilder()).ToString(), host.ToString(new System.Text.StringBuilder()).ToString());
			Assert.Equal(3, host.GameType);
			Assert.Equal(4, host.ArenaType);
			Assert.Equal("192.168.0.1", reader.GetIpAddres().ToString());
			// Readed counts the bytes consumed. Matching the written length shows that the reads
			// used up every byte the writes produced.
			Assert.Equal(writer.GetBytes().Length, reader.Readed);
		}

		[Fact]
		public void BadLengthPrefixThrows()
		{
			var writer = new DataWriter();
			// The int 1000 is read as the string's length prefix, but only one byte follows, so
			// GetString must throw ArgumentOutOfRangeException.
			writer.Write(1000);
			writer.Write((byte)1);
			Assert.Throws<ArgumentOutOfRangeException>(() => ReaderOf(writer).GetString());

			writer.Reset();
			// A list length prefix of 5 asks for more bytes than the single byte that follows.
			writer.Write((byte)5);
			writer.Write((byte)1);
			Assert.Throws<ArgumentOutOfRangeException>(() => ReaderOf(writer).GetByteList());
		}

		[Fact]
		public void DataCollectorPacksPropertiesAndFields()
		{
			var from = new CmdReflectDesc { Number = 12, Label = "lbl", Player = Player(), Speed = 2.5f };
			from.Owner.Name = "owner";
			from.Players.Add(Player());
			// The second player sets only a name, so the list holds one full entry and one that is
			// mostly default.
			from.Players.Add(new PlayerInfo { Name = "Bob" });
			var to = new CmdReflectDesc { Player = new PlayerInfo() };
			Type type = typeof(CmdReflectDesc);
			string[] props = { "Number", "Label", "Player" };
			string[] fields = { "Speed", "Owner", "Players" };

			// CreateReader only builds a delegate. Until that delegate is called with a reader,
			// the property keeps its value.
			DataCollector.CreateReader(to, type.GetProperty("Number"));
			Assert.Equal(0, to.Number);

			var writer = new DataWriter();
			// Each CreateWriter call returns an action that writes one member of from. Properties
			// go first and then fields, and the readers below walk the same order.
			foreach(string name in props)
			{
				DataCollector.CreateWriter(from, type.GetProperty(name))(writer);
			}
			foreach(string name in fields)
			{
				DataCollector.CreateWriter(from, type.GetField(name))(writer);
			}
			DataReader reader = ReaderOf(writer);
			foreach(string name in props)
			{
				DataCollector.CreateReader(to, type.GetProperty(name))(reader);
			}
			foreach(string name in fields)
			{
				DataCollector.CreateReader(to, type.GetField(name))(reader);
			}

			Assert.Equal(12, to.Number);
			Assert.Equal("lbl", to.Label);
			AssertSamePlayer(from.Player, to.Player);
			Assert.Equal(2.5f, to.Speed);
			Assert.Equal("owner", to.Owner.Name);
			Assert.Equal(2, to.Players.Count);
			AssertSamePlayer(from.Players[0], to.Players[0]);
			Assert.Equal("Bob", to.Players[1].Name);
		}

		/// <summary>
		/// Private fields of several types, so GetAccessFor is tested on members with no public
		/// access. Values exposes them for comparison.
		/// </summary>
		private class Fields
		{
			private bool m_flag;
			private byte m_small;
			private int m_count;
			private long m_big;
			private float m_rate;
			private string m_name;
			private Quaternion m_turn;

			public Fields(bool flag, byte small, int count, long big, float rate, string name, Quaternion turn)
			{
				m_flag = flag;
				m_small = small;
				m_count = count;
				m_big = big;
				m_rate = rate;
				m_name = name;
				m_turn = turn;
			}

			public object[] Values()
			{
				return new object[] { m_flag, m_small, m_count, m_big, m_rate, m_name, m_turn };
			}
		}

		[Fact]
		public void GetAccessForWritesAndReadsEveryField()
		{
			var from = new Fields(true, 3, 70000, 1L << 40, 0.75f, "name", new Quaternion { X = 1, W = 2 });
			var to = new Fields(false, 0, 0, 0, 0, null, new Quaternion());

			var writer = new DataWriter();
			// GetAccessFor gives paired Writer and Reader delegates. Reading into to must
			// reproduce each of from's private fields, the quaternion included.
			DataCollector.GetAccessFor(from).Writer(writer);
			DataCollector.GetAccessFor(to).Reader(ReaderOf(writer));

			Assert.Equal(from.Values(), to.Values());
		}

		[Fact]
		public void PlayerInfoRoundTripAndChangeEvents()
		{
			var writer = new DataWriter();
			Player().WriteTo(writer);
			var read = new PlayerInfo();
			read.ReadFrom(ReaderOf(writer));
			AssertSamePlayer(Player(), read);

			var player = new PlayerInfo();
			int changes = 0;
			player.EventInfoChanged += p => changes++;
			// Setting Name to the value it already holds raises no event, so two equal sets count
			// as one change.
			player.Name = "Ann";
			player.Name = "Ann";
			Assert.Equal(1, changes);

			PlayerInfo clone = Player().Clone();
			AssertSamePlayer(Player(), clone);

			// CopyDataFrom raises EventInfoChanged once for the whole copy: changes goes from 1 to
			// 2.
			player.CopyDataFrom(Player());
			Assert.Equal(2, changes);
			AssertSamePlayer(Player(), player);

			var fromServer = new PlayerInfo();
			fromServer.EventInfoChanged += p => changes++;
			// With true as the second argument, all data is copied but no event is raised, so
			// changes stays 2.
			fromServer.CopyDataFrom(Player(), true);
			Assert.Equal(2, changes);
			AssertSamePlayer(Player(), fromServer);
		}

		/// <summary>
		/// Empty subclass, used to check that HostInfoType decides which type GetHostInfo creates.
		/// </summary>
		private class ArenaHostInfo : HostInfo
		{
		}

		[Fact]
		public void HostInfoBinaryRoundTripAndHostInfoType()
		{
			var stream = new MemoryStream();
			Host().WriteTo(new BinaryWriter(stream));
			stream.Position = 0;
			var read = new HostInfo();
			read.ReadFrom(new BinaryReader(stream));
			Assert.Equal(Host().ToString(new System.Text.StringBuilder()).ToString(), read.ToString(new System.Text.StringBuilder()).ToString());
			// The stream position reaching its length shows that ReadFrom consumed exactly what
			// WriteTo wrote.
			Assert.Equal(stream.Length, stream.Position);

			Assert.IsType<HostInfo>(HostInfo.GetHostInfo<HostInfo>());
			// HostInfoType is static, so the finally restores typeof(HostInfo) for later tests.
			HostInfo.HostInfoType = typeof(ArenaHostInfo);
			try
			{
				Assert.IsType<ArenaHostInfo>(HostInfo.GetHostInfo<HostInfo>());
			}
			finally
			{
				HostInfo.HostInfoType = typeof(HostInfo);
			}
		}

		[Fact]
		public void IpAddresParseAndCompare()
		{
			IpAddres ip;
			Assert.True(IpAddres.TryParse("10.0.0.255", out ip));
			Assert.Equal("10.0.0.255", ip.ToString());
			Assert.False(IpAddres.TryParse(null, out ip));
			Assert.False(IpAddres.TryParse("1.2.3", out ip));
			// "1.2.3" has only three parts and 256 does not fit in a byte, so both fail to parse.
			Assert.False(IpAddres.TryParse("1.2.3.256", out ip));

			var stream = new MemoryStream();
			new BinaryWriter(stream).Write(IpAddres.Parse("1.2.3.4"));
			// The address is written as its four octets in order, one byte each.
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, stream.ToArray());
			stream.Position = 0;
			var read = new IpAddres();
			read.ReadFrom(new BinaryReader(stream));
			Assert.Equal("1.2.3.4", (string)read);

			var comparer = new IpAddresComparer();
			Assert.True(comparer.Equals(read, (IpAddres)"1.2.3.4"));
			Assert.False(comparer.Equals(read, IpAddres.Localhost));
			// The comparer treats the two equal addresses as one element. The next line shows that
			// the default HashSet equality matches them too.
			var set = new HashSet<IpAddres>(comparer) { read, IpAddres.Parse("1.2.3.4") };
			Assert.Single(set);
			Assert.Contains(IpAddres.Parse("1.2.3.4"), new HashSet<IpAddres> { read });
		}

		[Fact]
		public void RandomBytesAndSimpleCrypto()
		{
			// With true, the first byte holds the count and the random bytes follow it: asking for
			// 16 gives 17 bytes, with random[0] equal to 16.
			byte[] random = EncryptionUtils.GetRandomBytes(16, true);
			Assert.Equal(17, random.Length);
			Assert.Equal(16, random[0]);
			Assert.Equal(300, EncryptionUtils.GetRandomBytes(300, false).Length);
			// A count of 256 cannot fit in the one-byte prefix, so it throws ArgumentException.
			// Without a prefix, 300 is accepted.
			Assert.Throws<ArgumentException>(() => EncryptionUtils.GetRandomBytes(256, true));

			byte[] key = EncryptionUtils.GetRandomBytes(16, false);
			// 300 bytes, because the cast wraps: 0..255 and then 0..43, longer than the 16-byte
			// key.
			byte[] plain = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
			byte[] encrypted = new SimpleEncryptor(key).DoBytes(plain);
			Assert.NotEqual(plain, encrypted);
			Assert.Equal(plain, new SimpleDecryptor(key).DoBytes(encrypted));
			for(int b = 0; b < 256; b++)
			{
				// For every byte b, multiplying 77 by b and then by Complement257(b) gives 77
				// back, so the complement undoes the multiplication.
				Assert.Equal(77, BaseCrypto.Multiply257(BaseCrypto.Multiply257(77, (byte)b), BaseCrypto.Complement257((byte)b)));
			}
		}

		[Fact]
		public void NetworkTrafficCountsPacketsAndBandwidth()
		{
			var traffic = new NetworkTraffic();
			traffic.PacketSended(typeof(CmdPingDesc), 10);
			traffic.PacketSended(typeof(CmdPingDesc), 10);
			// 2048 received bytes are reported as 2 KBytes.
			traffic.PacketReceived(typeof(CmdPingDesc), 2048);

			NetworkTraffic.CmdTraffic ping = traffic.GetTraffic(typeof(CmdPingDesc));
			Assert.Equal(2, ping.m_sendedCount);
			Assert.Equal(20, ping.m_sendedBytes);
			Assert.Equal(1, ping.m_receivedCount);
			Assert.Equal("Sended: 2 packets (20 Bytes)", traffic.GetSendedInfo());
			Assert.Equal("Received: 1 packets (2 KBytes)", traffic.GetRecievedInfo());
			// The 20 bytes sent so far are shown as 4 Bytes / sec before any Tick.
			Assert.Equal("4 Bytes / sec", traffic.GetBandwidthOutInfo());

			// After Tick(6) the incoming rate reads 0, while the sent totals are unchanged.
			traffic.Tick(6);
			Assert.Equal("0 Bytes / sec", traffic.GetBandwidthInInfo());
			Assert.Equal("Sended: 2 packets (20 Bytes)", traffic.GetSendedInfo());
		}

		[Fact]
		public void WindowsPhonePlaceholders()
		{
			LocalNotificationService.ScheduleLiveTileUpdate(new LiveTileUpdate { Title = "t" });
			Assert.Throws<NotImplementedException>(() => SMInfoHelperWP8.ApplicationID);
		}
	}
}
