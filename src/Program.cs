/*
 * Console host that starts the integration server, keeps it running until Enter is pressed, then
 * shuts it down.
 */
using System;

namespace Brarovo.Integration
{
    internal static class Program
    {
        private static void Main()
        {
            var server = new IntegrationServer();
            server.StartUp();
            Console.WriteLine("{0} is running. Press Enter to shut it down.", server.Name);
            Console.ReadLine();
            server.ShutDown();
        }
    }
}
