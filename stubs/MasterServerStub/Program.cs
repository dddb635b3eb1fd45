// Starts the stand-in master server (see StubMasterServer.cs): dotnet run -- [port] [version]
using System;
using System.Threading;
using SM_Core;
using SM_NetworkCore;

namespace MasterServerStub
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 25001;
			int version = args.Length > 1 ? int.Parse(args[1]) : CmdDesc.Version;

			Logger.AddDebugLayer(StubMasterServer.LogLayer);
			var server = new StubMasterServer(port, version);
			Console.WriteLine("Master server stand-in listening on port " + port + ", version " + version + ". Ctrl+C stops it.");

			var stop = new ManualResetEvent(false);
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				stop.Set();
			};
			stop.WaitOne();
			server.Close();
		}
	}
}
