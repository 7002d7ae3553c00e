using System;
using System.Net.Sockets;
using System.Threading;

namespace ripProtocolDecoder
{
    /// <summary>
    /// Connects to HOST:PORT, sends each MESSAGE, then shows the log and the messages that arrive
    /// until nothing new has reached the log for 2 seconds.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- HOST PORT LOGFILE [MESSAGE ...]");
                Environment.Exit(2);
            }

            Socket sock = new Socket(SocketType.Stream, ProtocolType.Tcp);
            sock.Connect(args[0], int.Parse(args[1]));
            protocolDecoder decoder = new protocolDecoder(sock, args[2]);

            for (int i = 3; i < args.Length; i++) decoder.sendMessageString(args[i]);

            DateTime lastLogged = DateTime.Now;
            while (DateTime.Now - lastLogged < TimeSpan.FromSeconds(2))
            {
                decoder.checkForNewMessage();

                string log = decoder.getNewLogMessage();
                if (log != "")
                {
                    Console.Write(log);
                    lastLogged = DateTime.Now;
                }

                // an empty body and an empty queue both come back as "", so "{}" is not shown
                string message;
                while ((message = decoder.getNewMessage()) != "") Console.WriteLine("message: " + message);

                Thread.Sleep(100);
            }

            decoder.requestSocketClose = true;
            sock.Close();
        }
    }
}
