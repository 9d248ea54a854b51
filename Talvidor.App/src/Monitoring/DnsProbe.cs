using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Talvidor.App.Monitoring;

/// <summary>
/// Probes DNS by querying the server itself (RFC 1035).
/// Unlike pinging the address this measures the resolver the user actually gets.
/// </summary>
public static class DnsProbe
{
    private const int DefaultPort = 53;
    private const int HeaderLength = 12;

    public static Task<double?> LookupAsync(IPAddress server, string name, TimeSpan timeout, CancellationToken token = default, bool requireAnswer = false) =>
        LookupAsync(new IPEndPoint(server, DefaultPort), name, timeout, token, requireAnswer);

    internal static async Task<double?> LookupAsync(IPEndPoint server, string name, TimeSpan timeout, CancellationToken token = default, bool requireAnswer = false)
    {
        // Next(ushort.MaxValue) yields 0 through 65534, so 65535 is never used as an id.
        var id = (ushort)Random.Shared.Next(ushort.MaxValue);
        var query = BuildQuery(id, name);
        using var socket = new Socket(server.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The timeout is linked with the caller's token so either ends the wait.
        limit.CancelAfter(timeout);

        // 1500 bytes fits a typical plain-UDP reply; a longer datagram is truncated to this
        // buffer.
        var reply = new byte[1500];
        // Timing starts before connect and send, so the result includes their cost as well as the
        // round trip.
        var stopwatch = Stopwatch.StartNew();
        try
        {
            await socket.ConnectAsync(server, limit.Token).ConfigureAwait(false);
            await socket.SendAsync(query, SocketFlags.None, limit.Token).ConfigureAwait(false);
            int length;
            do
            {
                length = await socket.ReceiveAsync(reply, SocketFlags.None, limit.Token).ConfigureAwait(false);
            }
            // A datagram socket can keep old replies queued – e.g. a late answer to a probe
            // that already timed out. Matching the transaction id lets that stale packet be
            // skipped instead of being credited to the wrong server.
            while (!IsReplyTo(reply.AsSpan(0, length), id) || (requireAnswer && !HasAnswer(reply.AsSpan(0, length))));
            return stopwatch.Elapsed.TotalMilliseconds;
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException)
        {
            // A caller cancel is rethrown; only the timeout and socket errors become null.
            token.ThrowIfCancellationRequested();
            return null;
        }
    }

    internal static bool HasAnswer(ReadOnlySpan<byte> reply) =>
        reply.Length >= HeaderLength && (reply[3] & 0x0F) == 0 && (reply[2] & 0x02) == 0
        && (reply[6] != 0 || reply[7] != 0);

    /// <summary>Builds a recursive query for an A record; a reachable resolver answers NOERROR or NXDOMAIN.</summary>
    internal static byte[] BuildQuery(ushort id, string name)
    {
        var packet = new List<byte>
        {
            (byte)(id >> 8), (byte)id,          // transaction id
            0x01, 0x00,                          // flags: standard query, recursion desired
            0x00, 0x01,                          // QDCOUNT
            0, 0, 0, 0, 0, 0,                    // AN, NS, AR counts
        };

        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = System.Text.Encoding.ASCII.GetBytes(label);
            // An empty label, such as from a double dot or an empty name, is rejected along with
            // labels over 63 bytes.
            if (bytes.Length is > 63 or 0)
                throw new ArgumentException("Invalid DNS name.", nameof(name));
            packet.Add((byte)bytes.Length);
            packet.AddRange(bytes);
        }
        packet.AddRange([0x00, 0x00, 0x01, 0x00, 0x01]);  // root, QTYPE A, QCLASS IN
        return packet.ToArray();
    }

    /// <summary>A real answer, or a definitive NXDOMAIN – either proves the server responded.</summary>
    internal static bool IsReplyTo(ReadOnlySpan<byte> reply, ushort id)
    {
        if (reply.Length < HeaderLength || reply[0] != (byte)(id >> 8) || reply[1] != (byte)id)
            return false;
        // Byte 2 bit 0x80 is the QR flag.
        if ((reply[2] & 0x80) == 0)
            return false; // QR bit clear: this is the query, not an answer
        var rcode = reply[3] & 0x0F;
        // Any other rcode, like SERVFAIL or REFUSED, is ignored and the wait continues until the
        // timeout.
        return rcode is 0 or 3; // NOERROR or NXDOMAIN
    }
}
