/*
 * Chooses the port the application listens on: a fixed port while a debugger is attached,
 * otherwise one the operating system reports as free on the loopback interface.
 */
using System.Net;
using System.Net.Sockets;

namespace DALRITRO.Helpers
{
    public class Comms
    {
        public static int GetPort()
        {
            if (System.Diagnostics.Debugger.IsAttached)
                return GetDevPort();
            else
                return GetRandomUnusedPort();
        }

        public static int GetDevPort() { return 9876; }

        public static int GetRandomUnusedPort()
        {
            // Binding port 0 makes the OS pick a free port. The listener is stopped before
            // returning so the caller can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
