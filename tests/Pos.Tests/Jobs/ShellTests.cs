/*
 * Builds the shell from a fresh test shop and expects six navigation entries.
 */
using Pos.Presentation.Shell;
using Xunit;

namespace Pos.Tests.Jobs;

public class ShellTests
{
    [Fact]
    public async Task Shell_builds_with_every_module()
    {
        await using var shop = await TestShop.CreateAsync();
        var shell = shop.Get<ShellViewModel>();
        Assert.Equal(6, shell.NavItems.Count);
    }
}
