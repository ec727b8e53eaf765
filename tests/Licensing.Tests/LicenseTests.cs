/*
 * Tests SM2 licence signing and verification against the static LicenseVerifier.TrustedKeys table.
 * Each test instance registers its own fresh public key under TEST-KID and removes it on disposal.
 * The tests check how the envelope and payload are built, how inputs are normalized, and the
 * reason code Verify returns for each kind of failure. The Lic helper signs and serializes a
 * licence, valid from yesterday for 30 days by default, so that each test only has to vary one
 * field.
 */
using System;
using System.Text;
using System.Text.Json;
using Melritia.Infrastructure.Licensing;
using Xunit;

namespace Licensing.Tests;

public class LicenseTests : IDisposable
{
    private const string TestKid = "TEST-KID";
    private readonly Sm2.KeyPair _keys = Sm2.GenerateKeyPair();

    /// <summary>
    /// TrustedKeys is shared static state, so a leftover entry would change what Verify accepts in
    /// other tests.
    /// </summary>
    public LicenseTests() => LicenseVerifier.TrustedKeys[TestKid] = _keys.PublicHex;

    public void Dispose() => LicenseVerifier.TrustedKeys.Remove(TestKid);

    private string Lic(string machineCode = "MC-AB12", int fromDays = -1, int toDays = 30, string kid = TestKid) =>
        LicenseSigner.Serialize(LicenseSigner.Sign(_keys.PrivateHex, new SignRequest
        {
            MachineCode = machineCode, Customer = "客户", Serial = "123456789012345678", Kid = kid,
            NotBefore = DateTimeOffset.Now.AddDays(fromDays), ExpireAt = DateTimeOffset.Now.AddDays(toDays),
        }).Envelope);

    [Fact] // J2
    public void SignBuildsEnvelopeAndPayload()
    {
        var nb = new DateTimeOffset(2026, 1, 31, 10, 30, 0, DateTimeOffset.Now.Offset);
        var exp = LicenseSigner.ExpireByMonths(nb, 1);
        // A start of 31 January plus one month gives 28 February, the end of the shorter month,
        // and the result is set to midnight in the same offset.
        Assert.Equal(new DateTimeOffset(2026, 2, 28, 0, 0, 0, DateTimeOffset.Now.Offset), exp);
        Assert.Equal("一年：199 元/年（全年 12 个月）", LicenseSigner.PeriodText(12));
        Assert.Equal("自定义 5 个月", LicenseSigner.PeriodText(5));

        // The padded inputs check that Sign trims the customer and serial and normalizes the
        // machine code: " mc-ab12 " becomes "AB12".
        var (env, info) = LicenseSigner.Sign(_keys.PrivateHex, new SignRequest
        {
            MachineCode = " mc-ab12 ", Customer = " 客户 ", Serial = " 123456789012345678 ", Kid = TestKid,
            NotBefore = nb, ExpireAt = exp, Seats = 3,
        });
        using var doc = JsonDocument.Parse(LicenseSigner.Serialize(env));
        Assert.Equal(1, doc.RootElement.GetProperty("v").GetInt32());
        Assert.Equal("sm2-with-sm3", doc.RootElement.GetProperty("alg").GetString());
        Assert.Equal(TestKid, doc.RootElement.GetProperty("kid").GetString());
        // The signature covers the raw decoded payload bytes, not the base64 text.
        Assert.True(Sm2.Verify(_keys.PublicHex, Convert.FromBase64String(env.Payload), doc.RootElement.GetProperty("sig").GetString()!));

        var p = JsonSerializer.Deserialize<LicenseInfo>(Convert.FromBase64String(doc.RootElement.GetProperty("payload").GetString()!))!;
        Assert.Equal("AB12", p.MachineCode);
        Assert.Equal("客户", p.Customer);
        Assert.Equal("123456789012345678", p.Serial);
        Assert.Equal(nb, p.NotBefore);
        Assert.Equal(exp, p.ExpireAt);
        Assert.Equal(3, p.Seats);
        // The request sets no PeriodText, and the test expects the payload to carry PeriodText(1).
        Assert.Equal(LicenseSigner.PeriodText(1), p.PeriodText);
        Assert.Equal(info.IssuedAt, p.IssuedAt);
    }

    [Fact] // J3
    public void VerifyAcceptsBoundMachineOnly()
    {
        var ok = LicenseVerifier.Verify(Lic(), "mc-ab12");
        Assert.True(ok.Ok);
        Assert.Equal("OK", ok.Reason);
        Assert.Equal(TestKid, ok.Kid);
        Assert.Equal("AB12", ok.Info!.MachineCode);

        var other = LicenseVerifier.Verify(Lic(), "MC-CD34");
        // On a machine mismatch Verify returns no Info, so the caller gets no licence data from a
        // licence bound to another machine.
        Assert.Equal(("MACHINE_MISMATCH", false, null), (other.Reason, other.Ok, other.Info));
        // A licence with an empty machine code is accepted on any machine.
        Assert.True(LicenseVerifier.Verify(Lic(machineCode: ""), "MC-ANY").Ok);
    }

    [Fact]
    public void VerifyChecksPeriod()
    {
        Assert.Equal("NOT_YET_VALID", LicenseVerifier.Verify(Lic(fromDays: 1), "AB12").Reason);
        Assert.Equal("EXPIRED", LicenseVerifier.Verify(Lic(fromDays: -30, toDays: -1), "AB12").Reason);
    }

    [Fact]
    public void VerifyRejectsBadEnvelope()
    {
        var env = JsonSerializer.Deserialize<LicenseEnvelope>(Lic())!;
        var changed = JsonSerializer.Deserialize<LicenseInfo>(Convert.FromBase64String(env.Payload))!;
        changed.Seats = 99;
        env.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(changed)));
        // Only the payload is changed and the old signature is kept, so Verify must reject it.
        Assert.Equal("SIGNATURE_INVALID", LicenseVerifier.Verify(LicenseSigner.Serialize(env), "AB12").Reason);

        // A licence signed with the test key but labelled with the built-in kid fails against the
        // built-in public key. The result still reports the kid that was claimed.
        var forged = LicenseVerifier.Verify(Lic(kid: BuiltinPublicKey.Kid), "AB12");
        Assert.Equal(("SIGNATURE_INVALID", BuiltinPublicKey.Kid), (forged.Reason, forged.Kid));

        Assert.Equal("KEY_UNKNOWN", LicenseVerifier.Verify(Lic(kid: "NO-SUCH"), "AB12").Reason);
        Assert.Equal("ALG_NOT_SUPPORTED", LicenseVerifier.Verify(Lic().Replace("sm2-with-sm3", "rsa"), "AB12").Reason);

        var junk = LicenseVerifier.Verify("not a licence", "AB12");
        Assert.False(junk.Ok);
        Assert.StartsWith("文件不是合法授权", junk.Reason);
    }

    [Fact] // J4
    public void PayloadHashIsSm3OfRawPayload()
    {
        var lic = Lic();
        var raw = Convert.FromBase64String(JsonSerializer.Deserialize<LicenseEnvelope>(lic)!.Payload);
        Assert.Equal(Sm2.ToHex(Sm2.Hash(raw)), LicenseVerifier.PayloadHash(lic));
        // For text that cannot be parsed, the hash is an empty string and nothing is thrown.
        Assert.Equal("", LicenseVerifier.PayloadHash("not a licence"));
    }
}
