/*
 * Checks that a PIN hash verifies only its own PIN, that hashing one PIN twice gives different
 * strings, and that a hash is at most 200 characters long.
 */
using Pos.Infrastructure.Persistence;
using Xunit;

namespace Pos.Tests.Infrastructure;

public class PinHasherTests
{
    [Fact]
    public void Right_pin_verifies_wrong_one_does_not_and_each_hash_is_salted()
    {
        var hash = PinHasher.Hash("4821");

        Assert.True(PinHasher.Verify("4821", hash));
        Assert.False(PinHasher.Verify("4822", hash));
        Assert.NotEqual(hash, PinHasher.Hash("4821"));
        Assert.InRange(hash.Length, 1, 200);
    }
}
