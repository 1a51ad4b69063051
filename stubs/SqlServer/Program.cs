// Starts the stand-in for Microsoft SQL Server (see TdsServer.cs): dotnet run -- <port> "<Npgsql connection string>"
using System;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new TdsServer(args[1]);
            server.Start(int.Parse(args[0]));
            Console.WriteLine("Listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
