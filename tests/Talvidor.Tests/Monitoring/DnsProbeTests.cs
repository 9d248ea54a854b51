/*
 * Checks DnsProbe against a local UDP server that answers one query with a scripted sequence of
 * replies. In these cases, a lookup returns an elapsed time for a reply whose ID matches and that
 * does not fail. NXDOMAIN counts only when no answer is required. Mismatched and SERVFAIL replies
 * are skipped while the probe waits, and caller cancellation surfaces as an exception rather than
 * a timeout.
 */
using System.Net;
using System.Net.Sockets;
using Talvidor.App.Monitoring;

namespace Talvidor.Tests.Monitoring;

/// <summary>DnsProbe against a UDP server this test runs on 127.0.0.1.</summary>
public sealed class DnsProbeTests
{
    [Theory]
    [InlineData("answer", false, true)]
    [InlineData("nxdomain", false, true)]
    [InlineData("nxdomain", true, false)]
    [InlineData("stale answer", false, true)]
    [InlineData("stale", false, false)]
    [InlineData("servfail answer", false, true)]
    [InlineData("servfail", false, false)]
    [InlineData("", false, false)]
    public async Task LookupCountsOnlyAMatchingReply(string replies, bool requireAnswer, bool answered)
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            var query = await server.ReceiveAsync();
            // Each word of replies is sent in order, so a stale or failing reply can arrive before
            // the one that should count.
            foreach (var kind in replies.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                var reply = Reply(query.Buffer, kind);
                await server.SendAsync(reply, reply.Length, query.RemoteEndPoint);
            }
        });

        // A reply that must count gets a generous timeout, so a loaded machine can't fail it.
        var elapsed = await DnsProbe.LookupAsync((IPEndPoint)server.Client.LocalEndPoint!, "www.example.com",
            TimeSpan.FromMilliseconds(answered ? 5000 : 400), requireAnswer: requireAnswer);

        // A null result means that no reply counted before the timeout.
        Assert.Equal(answered, elapsed is not null);
    }

    [Fact]
    public async Task CallerCancelIsRethrownNotReportedAsTimeout()
    {
        using var server = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        // The server never replies, so the 100 ms cancellation fires well before the 5 second
        // timeout and must propagate.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => DnsProbe.LookupAsync(
            (IPEndPoint)server.Client.LocalEndPoint!, "www.example.com", TimeSpan.FromSeconds(5), cancel.Token));
    }

    [Fact]
    public void QueryIsARecursiveAQuestionAndRejectsEmptyLabels()
    {
        var query = DnsProbe.BuildQuery(0xBEEF, "a.io");
        // The header holds ID 0xBEEF, flags 0x0100 with only recursion desired, one question and
        // zero other counts. The name follows as length-prefixed labels ending in 0, then type 1
        // and class 1.
        Assert.Equal(new byte[] { 0xBE, 0xEF, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0, 1, (byte)'a', 2, (byte)'i', (byte)'o', 0, 0, 1, 0, 1 }, query);
        Assert.Throws<ArgumentException>(() => DnsProbe.BuildQuery(1, "a..io"));
    }

    private static byte[] Reply(byte[] query, string kind)
    {
        // Copying the query keeps its ID and question. Setting 0x80 in byte 2 marks a response,
        // and byte 3 carries the response code. Byte 7 sets an answer count of one without adding
        // an answer record, and flipping byte 1 makes the ID mismatch.
        var reply = (byte[])query.Clone();
        reply[2] |= 0x80;
        reply[3] = kind switch { "nxdomain" => 3, "servfail" => 2, _ => 0 };
        if (kind is "answer" or "stale") reply[7] = 1;
        if (kind == "stale") reply[1] ^= 0xFF;
        return reply;
    }
}
