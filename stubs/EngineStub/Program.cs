// Stand-in for the remote engine program that DeviceHelper runs by its command line. It shares no
// screen: it keeps its engine ID in engine-id.txt beside itself and logs each --connect to
// sessions.log there.
//   --silent-install  creates the engine ID once
//   --get-id          prints the ID, nothing before it is installed
//   --service         exits 0 when installed, else 1
//   --connect ID      appends a line naming ID to sessions.log
using System;
using System.IO;

namespace EngineStub;

internal static class Program
{
    private static int Main(string[] args)
    {
        var idFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "engine-id.txt");
        var installed = File.Exists(idFile);
        switch (args.Length > 0 ? args[0] : "")
        {
            case "--silent-install":
                if (!installed) File.WriteAllText(idFile, new Random().Next(100_000_000, 1_000_000_000).ToString());
                return 0;
            case "--get-id":
                if (installed) Console.WriteLine(File.ReadAllText(idFile));
                return 0;
            case "--service":
                return installed ? 0 : 1;
            case "--connect" when args.Length > 1:
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sessions.log"),
                    $"{DateTime.Now:s} session with {args[1]}{Environment.NewLine}");
                return 0;
            default:
                Console.Error.WriteLine("usage: --silent-install | --get-id | --service | --connect ID");
                return 2;
        }
    }
}
