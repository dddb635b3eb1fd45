/*
 * Checks the command layer of SM_NetworkCore: packing and unpacking CmdDesc objects, how type ids
 * are given out, handler dispatch and the log filter. The constructor calls TestCommands.Load so
 * that this assembly's descs and handlers are registered before any test runs. Cmd takes a
 * CmdTestDesc from the pool and fills it. Handle passes the desc to CmdTestHandler, whose Validate
 * rejects negative values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SM_Core;
using SM_NetworkCore;
using Xunit;

namespace SM.Tests
{
	public class CommandTests
	{
		public CommandTests()
		{
			TestCommands.Load();
		}

		private static CmdTestDesc Cmd(string text, int value)
		{
			var cmd = CmdDesc.Get<CmdTestDesc>();
			cmd.Text = text;
			cmd.Value = value;
			return cmd;
		}

		[Fact]
		public void PackThenUnpackGivesTheSameCommand()
		{
			int len;
			byte[] data = CmdDesc.Pack(Cmd("pack", 42), out len);
			// Pack reports through len how many bytes of the returned array hold the command; here
			// the array must be exactly that long.
			Assert.Equal(data.Length, len);

			var unpacked = Assert.IsType<CmdTestDesc>(CmdDesc.Unpack(data));
			Assert.Equal("pack", unpacked.Text);
			Assert.Equal(42, unpacked.Value);
		}

		[Fact]
		public void IdsFollowAssemblyIndexOrderThenName()
		{
			// Descs that carry AssemblyIndexOrder come first, by index, so CmdZFirstDesc gets
			// FirstId even though its name sorts last. The rest follow by name, which leaves
			// FirstId + 3 between CmdNoHandlerDesc and CmdTestDesc, where CmdReflectDesc sorts.
			Assert.Equal(TestCommands.FirstId, new CmdZFirstDesc().AssembleType);
			Assert.Equal(TestCommands.FirstId + 1, new CmdASecondDesc().AssembleType);
			Assert.Equal(TestCommands.FirstId + 2, new CmdNoHandlerDesc().AssembleType);
			Assert.Equal(TestCommands.FirstId + 4, new CmdTestDesc().AssembleType);
			// SM_NetworkCore's own commands start at 0, the ordered ping answer first.
			Assert.Equal(0, new CmdPingAnswerDesc().AssembleType);
			Assert.Equal(1, new CmdPingDesc().AssembleType);
			Assert.Contains(typeof(CmdSyncGameTimeDesc), CmdDesc.GetAllDescs());
		}

		[Fact]
		public void UnpackFromAStreamOfCommands()
		{
			int firstLen, secondLen;
			byte[] first = CmdDesc.Pack(Cmd("first", 1), out firstLen);
			byte[] second = CmdDesc.Pack(Cmd("second", 2), out secondLen);
			byte[] stream = first.Concat(second).ToArray();

			int readed;
			// Unpack starts at offset firstLen and returns the second command. readed comes back
			// as secondLen, the bytes of that one command.
			var cmd = Assert.IsType<CmdTestDesc>(CmdDesc.Unpack(stream, firstLen, stream.Length, out readed));
			Assert.Equal("second", cmd.Text);
			Assert.Equal(secondLen, readed);

			// Less than an id, an unknown id, and a body cut short.
			Assert.Null(CmdDesc.Unpack(stream, 0, 3, out readed));
			// Three bytes are fewer than an id, so no command is read and readed stays 0.
			Assert.Equal(0, readed);
			Assert.Null(CmdDesc.Unpack(BitConverter.GetBytes(99999), 0, 4, out readed));
			Assert.Null(CmdDesc.Unpack(BitConverter.GetBytes(99999)));
			// Dropping the last two bytes cuts the body short, and Unpack gives null rather than a
			// partial command.
			Assert.Null(CmdDesc.Unpack(first.Take(firstLen - 2).ToArray()));
		}

		[Fact]
		public void HandleValidatesThenExecutes()
		{
			// Handle returns true once the handler has validated and executed. The recorded entry
			// begins with Text:Value, and From follows it.
			Assert.True(Cmd("handled", 5).Handle());
			Assert.Contains(CmdTestHandler.Executed, c => c.StartsWith("handled:5:"));

			// A value of -1 fails CmdTestHandler.Validate, so Handle returns false and Execute
			// never records the command.
			Assert.False(Cmd("rejected", -1).Handle());
			Assert.DoesNotContain(CmdTestHandler.Executed, c => c.StartsWith("rejected:"));

			Assert.False(CmdDesc.Get<CmdPingDesc>().Handle());

			var noHandler = CmdDesc.Get<CmdNoHandlerDesc>();
			Assert.False(noHandler.Handle());
			// Handle gave the desc back to its pool.
			Assert.Same(noHandler, CmdDesc.Get<CmdNoHandlerDesc>());
		}

		/// <summary>
		/// Records each validate and execute log line as "LogType message" and returns true from
		/// every hook. Messages is locked on each add.
		/// </summary>
		private class RecordingFilter : IMPLogFilter
		{
			public readonly List<string> Messages = new List<string>();

			public bool IsTrapCmdReceived(CmdDesc desc)
			{
				return true;
			}

			public bool IsTrapCmdSended(CmdDesc desc, CmdSendMode mode)
			{
				return true;
			}

			public bool IsTrapCmdSended(CmdDesc desc, int playerId)
			{
				return true;
			}

			public bool IsTrapCmdValidate(LogType logType, CmdDesc desc, string msg)
			{
				lock(Messages)
				{
					Messages.Add(logType + " " + msg);
				}
				return true;
			}

			public bool IsTrapCmdExecute(LogType logType, CmdDesc desc, string msg)
			{
				lock(Messages)
				{
					Messages.Add(logType + " " + msg);
				}
				return true;
			}
		}

		[Fact]
		public void HandlerLogsGoThroughTheFilter()
		{
			var filter = new RecordingFilter();
			// MPLogger.Filter is static, so the finally puts a DefaultMPLogFilter back for later
			// tests even if Handle throws.
			MPLogger.Filter = filter;
			try
			{
				Cmd("logged", 1).Handle();
			}
			finally
			{
				MPLogger.Filter = new DefaultMPLogFilter();
			}

			// The handler's LogValidateWarning and LogExecuteWarning calls reach the filter with
			// LogType Warning.
			Assert.Contains("Warning validate logged", filter.Messages);
			Assert.Contains("Warning execute logged", filter.Messages);
		}

		[Fact]
		public void SyncGameTimeRoundTripAndHostErrorMessage()
		{
			var cmd = CmdDesc.Get<CmdSyncGameTimeDesc>();
			cmd.HostTime = 1.5f;
			cmd.ClientTime = 2.25f;
			int len;
			var unpacked = Assert.IsType<CmdSyncGameTimeDesc>(CmdDesc.Unpack(CmdDesc.Pack(cmd, out len)));
			Assert.Equal(1.5f, unpacked.HostTime);
			Assert.Equal(2.25f, unpacked.ClientTime);

			// The exception message must carry both the HostError name and the given text.
			var error = new HostErrorExeption(HostError.NetworkConnectionError, "port taken");
			Assert.Contains("NetworkConnectionError", error.Message);
			Assert.Contains("port taken", error.Message);
		}
	}
}
