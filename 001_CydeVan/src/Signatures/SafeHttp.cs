using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace CydeVan.Signatures;

/// <summary>
/// HTTP clients for fetching the issuer certificates, OCSP responses and CRLs that certificates
/// name: the URLs come from the documents, so connections to private, loopback and reserved
/// addresses are refused unless allowed, or only the allowed hosts are reached.
/// </summary>
internal static class SafeHttp
{
    /// <summary>
    /// A client whose every connection (redirects included) is checked: with
    /// <paramref name="allowedHosts"/> only those hosts (DNS names or IP literals) are reached,
    /// otherwise only public addresses unless <paramref name="allowPrivateNetworks"/>.
    /// </summary>
    public static HttpClient CreateClient(bool allowPrivateNetworks, IReadOnlyCollection<string>? allowedHosts, TimeSpan requestTimeout)
    {
        var hosts = allowedHosts is { Count: > 0 } ? new HashSet<string>(allowedHosts, StringComparer.OrdinalIgnoreCase) : null;
        var handler = new SocketsHttpHandler
        {
            UseProxy = false,
            MaxAutomaticRedirections = 3,
            ConnectCallback = async (context, cancellation) =>
            {
                string host = context.DnsEndPoint.Host;
                if (hosts != null && !hosts.Contains(host.Trim('[', ']')))
                    throw new HttpRequestException($"Host {host} is not among the allowed hosts.");
                IPAddress[] addresses = IPAddress.TryParse(host.Trim('[', ']'), out IPAddress? literal)
                    ? [literal]
                    : await Dns.GetHostAddressesAsync(host, cancellation).ConfigureAwait(false);
                // The addresses are checked and connected to as resolved, so a second lookup
                // cannot swap in another address.
                IPAddress[] permitted = hosts != null || allowPrivateNetworks ? addresses : addresses.Where(IsPublic).ToArray();
                if (permitted.Length == 0)
                    throw new HttpRequestException($"Host {host} does not resolve to a public address.");
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                try
                {
                    await socket.ConnectAsync(permitted, context.DnsEndPoint.Port, cancellation).ConfigureAwait(false);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
        return new HttpClient(handler) { Timeout = requestTimeout };
    }

    private static bool IsPublic(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        byte[] b = address.GetAddressBytes();
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            return !(b[0] is 0 or 10 or 127 || b[0] >= 224
                || (b[0] == 100 && (b[1] & 0xC0) == 64)     // 100.64/10 carrier-grade NAT
                || (b[0] == 169 && b[1] == 254)              // link-local
                || (b[0] == 172 && (b[1] & 0xF0) == 16)      // 172.16/12
                || (b[0] == 192 && b[1] == 168)
                || (b[0] == 192 && b[1] == 0 && b[2] is 0 or 2)
                || (b[0] == 198 && (b[1] & 0xFE) == 18)      // 198.18/15 benchmarking
                || (b[0] == 198 && b[1] == 51 && b[2] == 100)
                || (b[0] == 203 && b[1] == 0 && b[2] == 113));
        }
        return !(IPAddress.IsLoopback(address) || address.Equals(IPAddress.IPv6None) || address.IsIPv6LinkLocal
            || address.IsIPv6SiteLocal || address.IsIPv6Multicast || (b[0] & 0xFE) == 0xFC   // fc00::/7 unique local
            || (b[0] == 0x20 && b[1] == 0x01 && b[2] == 0x0D && b[3] == 0xB8));             // 2001:db8::/32 documentation
    }
}
