/*
 * Tests MachineCode.Collect. A cached code in the current format is hashed with five hardware
 * parts into a stable 16-character Base32 code. With no input, the result is the all-A fallback
 * marked degraded. A short legacy code is returned normalized and not rehashed.
 */
using System.Linq;
using Melritia.Infrastructure.Licensing;
using Xunit;

namespace Licensing.Tests;

public class MachineCodeTests
{
    [Fact] // J5
    public void CollectHashesFiveDimensionsOrFallsBack()
    {
        const string cached = "MC-ABCDEFGHJKMNPQRSTVWXYZ0123";
        var r = MachineCode.Collect(cached);
        Assert.False(r.Degraded);
        Assert.Matches("^MC-[0-9A-HJKMNP-TV-Z]{16}$", r.Code);
        Assert.Equal(new[] { "cpu", "disk", "mac", "mach", "os" }, r.Parts.Keys.Order());
        Assert.Equal(r.Code, MachineCode.Collect(cached).Code);
        Assert.NotEqual(r.Code, MachineCode.Collect("MC-ABCDEFGHJKMNPQRSTVWXYZ0124").Code);

        var none = MachineCode.Collect();
        Assert.Equal(("MC-AAAAAAAAAAAAAAAA", true), (none.Code, none.Degraded));

        // The legacy input is trimmed and uppercased, and the result is not degraded.
        var old = MachineCode.Collect(" mc-7k3p ");
        Assert.Equal(("MC-7K3P", false), (old.Code, old.Degraded));
        Assert.Equal("7K3P", MachineCode.Normalize(" mc-7k3p "));
    }
}
