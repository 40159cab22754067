// Stands in for the game's server: the console start of the GameServer stand-in.
// Usage: dotnet run --project stubs/GameServer [port] [dataFolder]   (port defaults to 8901)
using System;
using System.Threading;

namespace GameServerConsole
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 8901;
			if (args.Length > 0 && !int.TryParse(args[0], out port))
			{
				Console.Error.WriteLine("usage: GameServer [port] [dataFolder]");
				return 2;
			}
			string dataFolder = args.Length > 1 ? args[1] : null;

			var server = new GameServer(dataFolder);
			server.Start(port);
			Console.WriteLine("GameServer listening on http://127.0.0.1:" + server.Port + "/ (Ctrl+C to stop)");

			var stop = new ManualResetEventSlim(false);
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			AppDomain.CurrentDomain.ProcessExit += (s, e) => stop.Set();
			stop.Wait();
			server.Stop();
			return 0;
		}
	}
}
