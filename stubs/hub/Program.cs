// Part of the small working replacement of the hub for tests and local runs: the console entry
// point. Example:
//   mono GarsaZo.Hub.exe --url http://127.0.0.1:5087/ --data ./dati --admin admin@example.org
using System;
using GarsaZo.Core.Security;

namespace GarsaZo.Hub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            HubSettings settings = new HubSettings();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                if (next == null)
                {
                    Console.Error.WriteLine("valore mancante per " + a);
                    return 2;
                }
                switch (a)
                {
                    case "--url": settings.Url = next; break;
                    case "--data": settings.DataDir = next; break;
                    case "--admin": settings.AdminEmails.Add(next.Trim().ToLowerInvariant()); break;
                    case "--sign-seed": settings.SignSeed = HexCodec.HexToBytes(next); break;
                    case "--key-id": settings.KeyId = next; break;
                    default:
                        Console.Error.WriteLine("argomento sconosciuto: " + a);
                        return 2;
                }
                i++;
            }
            if (settings.SignSeed != null && settings.SignSeed.Length != 32)
            {
                Console.Error.WriteLine("--sign-seed vuole 64 caratteri esadecimali");
                return 2;
            }
            if ((settings.SignSeed == null) != (settings.KeyId.Length == 0))
            {
                Console.Error.WriteLine("--sign-seed e --key-id vanno dati insieme");
                return 2;
            }
            if (!settings.Url.EndsWith("/", StringComparison.Ordinal)) settings.Url += "/";

            using (HubServer server = new HubServer(settings))
            {
                server.Start();
                Console.Out.WriteLine("listening " + settings.Url);
                Console.Out.Flush();
                // Runs until stdin closes (or the process is killed).
                while (Console.In.ReadLine() != null) { }
            }
            return 0;
        }
    }
}
