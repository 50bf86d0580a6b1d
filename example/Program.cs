/*
 * Command-line front end for UdpBroadcast: "find PORT" prints each server string FindServer
 * returns, "serve PORT NAME [local]" runs a server until Enter, then stops it, and any other
 * arguments print usage and return 1.
 */
using System;

namespace Dalmemex.Tools.Net
{
    class Program
    {
        static int Main(string[] args)
        {
            int iPort;
            if (args.Length == 2 && args[0] == "find" && int.TryParse(args[1], out iPort))
            {
                foreach (string strServer in UdpBroadcast.FindServer(iPort))
                {
                    Console.WriteLine(strServer);
                }
                return 0;
            }
            // A fourth argument is accepted only when it is exactly "local", which passes true to
            // StartServer; a port that fails to parse falls through to the usage message.
            if ((args.Length == 3 || (args.Length == 4 && args[3] == "local")) && args[0] == "serve" && int.TryParse(args[1], out iPort))
            {
                if (args.Length == 3)
                {
                    UdpBroadcast.StartServer(iPort, args[2]);
                }
                else
                {
                    UdpBroadcast.StartServer(iPort, args[2], true);
                }
                // Serves until Enter is pressed.
                Console.ReadLine();
                UdpBroadcast.StopServer();
                return 0;
            }
            Console.Error.WriteLine("Usage: Example.exe serve PORT NAME [local] | Example.exe find PORT");
            return 1;
        }
    }
}
