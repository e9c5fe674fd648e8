using System.Net.Sockets;
using Makaretu.Dns;

namespace Fenneza;

/// <summary>The phone remote announced on the local network by mDNS / DNS-SD (as an
/// <c>_http._tcp</c> service named after this PC), so a phone or a control app finds it by name.</summary>
public sealed class Bonjour : IDisposable
{
    readonly MulticastService mdns = new();
    readonly ServiceDiscovery discovery;
    readonly ServiceProfile profile;

    Bonjour(int port)
    {
        discovery = new ServiceDiscovery(mdns);
        profile = new ServiceProfile("Fenneza " + Environment.MachineName, "_http._tcp", (ushort)port);
        discovery.Advertise(profile);
        mdns.Start();
        Announced = Task.Run(() =>
        {
            try { discovery.Announce(profile); return 0; }
            catch (SocketException error) { return error.ErrorCode; }
            catch (Exception error) when (error is ObjectDisposedException or InvalidOperationException) { return -1; }
        });
    }

    /// <summary>0 once the announcement went out; otherwise the error that stopped it.</summary>
    public Task<int> Announced { get; }

    /// <summary>Starts answering for the server on <paramref name="port"/>; null when the network will not have it.</summary>
    public static Bonjour? Announce(int port)
    {
        try { return new Bonjour(port); }
        catch (Exception error) when (error is SocketException or InvalidOperationException)
        {
            Diagnostics.AppLog.Note("remote", "자동 찾기를 켜지 못함 · " + error.Message);
            return null;
        }
    }

    public void Dispose()
    {
        discovery.Unadvertise(profile);
        discovery.Dispose();
        mdns.Stop();
        mdns.Dispose();
    }
}
