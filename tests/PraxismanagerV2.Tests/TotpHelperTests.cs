/*
 * Checks TotpHelper.ValidateCode against codes made here by the standard HOTP computation over
 * 30-second time steps.
 */
using System.Security.Cryptography;
using PraxismanagerV2.Helpers;
using Xunit;

namespace PraxismanagerV2.Tests;

// Two-factor login: the PIN from an authenticator app is checked against the stored secret.
public class TotpHelperTests
{
    // RFC 6238's SHA-1 key "12345678901234567890" in Base32.
    private const string Secret = "GEZDGNBVGY3TQOJQGEZDGNBVGY3TQOJQ";

    private static string CodeAt(long step)
    {
        var counter = BitConverter.GetBytes(step);
        if (BitConverter.IsLittleEndian) Array.Reverse(counter);
        var hash = new HMACSHA1(System.Text.Encoding.ASCII.GetBytes("12345678901234567890")).ComputeHash(counter);
        // Dynamic truncation: the low four bits of the last hash byte pick the offset of four
        // bytes. The top bit is masked off, and the value modulo 10^6 gives six digits.
        int o = hash[^1] & 0xf;
        int bin = ((hash[o] & 0x7f) << 24) | (hash[o + 1] << 16) | (hash[o + 2] << 8) | hash[o + 3];
        return (bin % 1000000).ToString("D6");
    }

    [Fact]
    public void ValidateCode_AcceptsCurrentAndNeighbourStep_RejectsOthers()
    {
        // Unix seconds divided by 30 give the current time step. If the step rolls over before
        // validation, the code still counts as the previous step, which is also accepted.
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
        Assert.True(TotpHelper.ValidateCode(Secret, CodeAt(now)));
        Assert.True(TotpHelper.ValidateCode(Secret.ToLowerInvariant(), CodeAt(now - 1)));
        Assert.True(TotpHelper.ValidateCode(Secret, CodeAt(now).Insert(3, " ")));
        Assert.False(TotpHelper.ValidateCode(Secret, CodeAt(now + 5)));
        Assert.False(TotpHelper.ValidateCode(Secret, "12345"));
        Assert.False(TotpHelper.ValidateCode("", CodeAt(now)));
    }
}
