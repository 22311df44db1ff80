using System.Net.Sockets;

namespace MibeRen.Services;

/// <summary>
/// Whether the login server accepts a TCP connection within the timeout. It never throws, since a
/// timer calls it.
/// </summary>
public sealed class ServerStatusService
{
    public async Task<bool> IsOnlineAsync(string host, int port, int timeoutMilliseconds)
    {
        try
        {
            using var client = new TcpClient();
            using var timeout = new CancellationTokenSource(Math.Max(1, timeoutMilliseconds));
            await client.ConnectAsync(host, port, timeout.Token);
            return true;
        }
        catch (Exception) { return false; }
    }
}
