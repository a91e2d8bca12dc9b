// Stand-in for the library's server: the command line that starts it on 127.0.0.1 (see StubServer.cs).
using System;
using System.Linq;
using System.Threading;

namespace StubServer
{
    public static class Program
    {
        private const string USAGE = "options: --port N (10080) --app-id ID --family PACKAGE_FAMILY_NAME --authenticity --provisioning"
            + " --notice TEXT --deny TEXT --download-link URL --users NAME:PASSWORD,... --scopes \"SCOPE ...\"";

        public static int Main(string[] args)
        {
            var options = new ServerOptions();
            for (int i = 0; i < args.Length; i++)
            {
                string next() { return ++i < args.Length ? args[i] : throw new ArgumentException(args[i - 1] + " needs a value"); }
                switch (args[i])
                {
                    case "--port": options.Port = int.Parse(next()); break;
                    case "--app-id": options.AppId = next(); break;
                    case "--family": options.PackageFamilyName = next(); break;
                    case "--authenticity": options.Authenticity = true; break;
                    case "--provisioning": options.Provisioning = true; break;
                    case "--notice": options.Notice = next(); break;
                    case "--deny": options.Denial = next(); break;
                    case "--download-link": options.DownloadLink = next(); break;
                    case "--users":
                        foreach (string user in next().Split(',', StringSplitOptions.RemoveEmptyEntries))
                            options.Users[user.Split(':')[0]] = user.Substring(user.IndexOf(':') + 1);
                        break;
                    case "--scopes":
                        foreach (string scope in next().Split(' ', StringSplitOptions.RemoveEmptyEntries)) options.Scopes.Add(scope);
                        break;
                    default:
                        Console.Error.WriteLine("unknown option " + args[i] + "\n" + USAGE);
                        return 2;
                }
            }
            var server = new Server(options);
            server.Start();
            Console.WriteLine("Server stand-in on " + server.Root + " for app " + options.AppId + "; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
