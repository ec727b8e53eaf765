/*
 * Tests the Sm2 helper. A generated key pair signs and verifies, and verification fails for a
 * changed message or another key. The string and byte overloads of SM3 and HMAC give the same
 * result. The hex and Base32 encoders are checked on fixed inputs.
 */
using System.Linq;
using System.Text;
using Melritia.Infrastructure.Licensing;
using Xunit;

namespace Licensing.Tests;

public class Sm2Tests
{
    [Fact] // J1
    public void GeneratedPairSignsAndVerifies()
    {
        var keys = Sm2.GenerateKeyPair();
        // The hex lengths give a 32-byte private key and a 64-byte public key.
        Assert.Equal(64, keys.PrivateHex.Length);
        Assert.Equal(128, keys.PublicHex.Length);
        var msg = Encoding.UTF8.GetBytes("授权");
        var sig = Sm2.Sign(keys.PrivateHex, msg);
        Assert.True(Sm2.Verify(keys.PublicHex, msg, sig));
        Assert.False(Sm2.Verify(keys.PublicHex, Encoding.UTF8.GetBytes("other"), sig));
        Assert.False(Sm2.Verify(Sm2.GenerateKeyPair().PublicHex, msg, sig));
    }

    [Fact] // J8
    public void Sm3HmacAndBase32()
    {
        Assert.Equal("66c7f0f462eeedd9d1f2d46bdc10e4e24167c4875cf2f7a2297da02b8f4ba8e0", Sm2.HashHex("abc"));
        Assert.Equal(Sm2.HashHex("abc"), Sm2.ToHex(Sm2.Hash(Encoding.UTF8.GetBytes("abc"))));

        var k1 = Sm2.FromHex("0102030405");
        Assert.Equal(Sm2.HmacHex(k1, "data"), Sm2.ToHex(Sm2.Hmac(k1, Encoding.UTF8.GetBytes("data"))));
        Assert.Equal(64, Sm2.HmacHex(k1, "data").Length);
        Assert.NotEqual(Sm2.HmacHex(k1, "data"), Sm2.HmacHex(Sm2.FromHex("0102030406"), "data"));

        Assert.Equal("0000000000000000", Sm2.ToBase32(new byte[10]));
        Assert.Equal("ZZZZZZZZZZZZZZZZ", Sm2.ToBase32(Enumerable.Repeat((byte)0xFF, 10).ToArray()));
        // The bits 00001000 01000010 00010000 10000100 00100001 split into eight 5-bit groups, and
        // each group is 00001. Each group therefore maps to the second symbol of the alphabet, so
        // the output is "11111111". Ten bytes give 16 symbols.
        Assert.Equal("11111111", Sm2.ToBase32(new byte[] { 0x08, 0x42, 0x10, 0x84, 0x21 }));
        Assert.Equal("0aff", Sm2.ToHex(Sm2.FromHex("0AFF")));
    }
}
