/*
 * Shared test helpers. TestCommands registers this assembly's descs, starting at id 1000, and its
 * handlers once, from its static constructor. The command and handler types give the tests
 * something to pack, dispatch and reflect over. TestAdapter gives NetworkConnection a fixed delay
 * and ping time and ids that count up. Wait polls a condition while ticking the code under test.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using SM_NetworkCore;

namespace SM.Tests
{
	/// <summary>
	/// Registers this assembly's commands and handlers once, as a game registers its own.
	/// </summary>
	public class TestCommands : DescContainer
	{
		/// <summary>
		/// First id given to this assembly's descs; SM_NetworkCore's own descs start at 0.
		/// </summary>
		public const int FirstId = 1000;

		static TestCommands()
		{
			// The tests wait on pool threads, so the pool keeps room for the socket callbacks.
			ThreadPool.SetMinThreads(32, 32);
			CmdDesc.LoadDescs(new TestCommands());
			CmdDesc.LoadHandlers(typeof(TestCommands).Assembly);
		}

		public TestCommands()
			: base(FirstId)
		{
		}

		/// <summary>
		/// Empty: calling it makes the runtime run the static constructor, which happens at most
		/// once per process.
		/// </summary>
		public static void Load()
		{
		}
	}

	public class CmdTestDesc : CmdDesc
	{
		public int Value { get; set; }
		public string Text { get; set; }

		public override void WriteTo(BinaryWriter writer)
		{
			base.WriteTo(writer);
			writer.Write(Value);
			// A null Text is written as an empty string, so it reads back as empty, not null.
			writer.Write(Text ?? string.Empty);
		}

		public override void ReadFrom(BinaryReader reader)
		{
			base.ReadFrom(reader);
			Value = reader.ReadInt32();
			Text = reader.ReadString();
		}

		public override StringBuilder ToString(StringBuilder sb)
		{
			return sb.Append(Text).Append('=').Append(Value);
		}
	}

	/// <summary>
	/// Rejects negative values and records each executed command as "Text:Value:From".
	/// </summary>
	public class CmdTestHandler : CmdHandler<CmdTestDesc>
	{
		public static readonly ConcurrentQueue<string> Executed = new ConcurrentQueue<string>();

		public override bool Validate()
		{
			// The log comes before the check, so it is written for rejected values too.
			LogValidateWarning("validate " + m_desc.Text);
			return m_desc.Value >= 0;
		}

		public override void Execute()
		{
			LogExecuteWarning("execute " + m_desc.Text);
			// The entry ends with From; tests match only its Text:Value prefix.
			Executed.Enqueue(m_desc.Text + ":" + m_desc.Value + ":" + m_desc.From);
		}
	}

	public class CmdNoHandlerDesc : CmdDesc
	{
		public override StringBuilder ToString(StringBuilder sb)
		{
			return sb;
		}
	}

	[AssemblyIndexOrder(1)]
	public class CmdASecondDesc : CmdNoHandlerDesc
	{
	}

	/// <summary>
	/// Index 0 comes before index 1, so CmdZFirstDesc takes the first id even though its name sorts
	/// last.
	/// </summary>
	[AssemblyIndexOrder(0)]
	public class CmdZFirstDesc : CmdNoHandlerDesc
	{
	}

	/// <summary>
	/// A command whose payload DataCollector packs.
	/// </summary>
	public class CmdReflectDesc : CmdNoHandlerDesc
	{
		public int Number { get; set; }
		public string Label { get; set; }
		public PlayerInfo Player { get; set; }
		public float Speed;
		public PlayerInfo Owner = new PlayerInfo();
		public List<PlayerInfo> Players = new List<PlayerInfo>();
	}

	public class TestAdapter : NetworkConnection.INetworkAdapter
	{
		private int m_lastId = 0;

		public float MaxDelay = 1000;
		public float TimeToPing = 0;

		public int GenNewId()
		{
			// Pre-increment, so the first id is 1 and the ids never include 0.
			return ++m_lastId;
		}

		public float GetMaxDelayForPlayer(int playerId)
		{
			return MaxDelay;
		}

		public float GetTimeToPing()
		{
			return TimeToPing;
		}
	}

	public static class Wait
	{
		/// <summary>
		/// Runs tick until done holds, for at most five seconds.
		/// </summary>
		public static bool Until(Func<bool> done, Action tick)
		{
			var watch = Stopwatch.StartNew();
			// Five-second limit. done is checked after each tick, and a short sleep between passes
			// leaves time for the socket threads.
			while(watch.ElapsedMilliseconds < 5000)
			{
				tick();
				if(done())
				{
					return true;
				}
				Thread.Sleep(5);
			}
			return false;
		}

		public static bool Until(Func<bool> done, params NetworkConnection[] connections)
		{
			return Until(done, () =>
			{
				foreach(NetworkConnection connection in connections)
				{
					// Each connection advances by 0.02 seconds per pass.
					connection.Tick(0.02f);
				}
			});
		}
	}
}
