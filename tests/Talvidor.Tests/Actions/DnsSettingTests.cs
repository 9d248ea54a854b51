/*
 * Checks that Normalize turns free-form input into a comma-separated server list or "auto" and
 * rejects unsupported entries, and drives WriteNativeVerified through in-memory read, write,
 * compare and verify delegates so each outcome shows up in one local variable.
 */
using Talvidor.App.Actions;

namespace Talvidor.Tests.Actions;

public sealed class DnsSettingTests
{
    /// <summary>
    /// Null, blank and "auto" all become "auto"; spaces, semicolons and a trailing comma act as
    /// separators.
    /// </summary>
    [Theory]
    [InlineData(null, "auto")]
    [InlineData(" ", "auto")]
    [InlineData("auto", "auto")]
    [InlineData("8.8.8.8 1.1.1.1", "8.8.8.8,1.1.1.1")]
    [InlineData("9.9.9.9;149.112.112.112,", "9.9.9.9,149.112.112.112")]
    public void NormalizeGivesTheCanonicalList(string? raw, string expected) => Assert.Equal(expected, DnsSetting.Normalize(raw));

    [Theory]
    [InlineData("2606:4700:4700::1111")]
    [InlineData("0.0.0.0")]
    [InlineData("dns.example")]
    [InlineData("1.1.1.1,1.1.1.2,1.1.1.3,1.1.1.4,1.1.1.5,1.1.1.6,1.1.1.7,1.1.1.8,1.1.1.9")]
    public void NormalizeRefusesUnsupportedServers(string raw) =>
        Assert.Throws<InvalidOperationException>(() => DnsSetting.Normalize(raw));

    [Theory]
    [InlineData(true, null, "192.0.2.1,192.0.2.2", null)]
    [InlineData(false, null, "auto", "DNS lookup verification failed.")]
    [InlineData(false, "198.51.100.7", "198.51.100.7", "DNS changed outside TALVIDOR during verification. The current DNS and saved original have been kept.")]
    public void ApplyIsVerifiedOrRolledBackUnlessSomeoneElseChangedIt(bool resolves, string? otherWriter, string final, string? error)
    {
        var current = "auto";
        // When otherWriter is set, Verify overwrites current before answering, so the last row
        // expects that outside value kept and no rollback.
        bool Verify() { if (otherWriter is not null) current = otherWriter; return resolves; }
        var failure = Record.Exception(() => DnsSetting.WriteNativeVerified("auto", "192.0.2.1,192.0.2.2",
            () => current, value => current = value, value => current == value, Verify));
        Assert.Equal(error, failure?.Message);
        Assert.Equal(final, current);
    }
}
