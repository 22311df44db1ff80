// Stand-in for the login server's port (LauncherConfig.ServerHost and LoginPort): it listens on
// 127.0.0.1, accepts each connection and closes it, which is all the launcher's status check needs.
using System.Net;
using System.Net.Sockets;

namespace LocalServers;

public static class LoginListener
{
    /// <summary>Listens on the port (0 picks a free one) until the listener is disposed.</summary>
    public static TcpListener Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true) using (await listener.AcceptTcpClientAsync()) { }
            }
            catch (Exception error) when (error is ObjectDisposedException or SocketException) { }
        });
        return listener;
    }
}
