/*
 * Checks StartupGuard, which a start consults to decide on safe graphics. The next start turns
 * safe graphics on only when the one before it neither finished nor is still running. A recorded
 * crash also turns it on when its inner exception carries a graphics-device error code. Each test
 * gets a fresh temporary folder that Dispose deletes, a fixed clock, and a still-running check
 * that answers with the given flag.
 */
using System.Runtime.InteropServices;
using Pos.Infrastructure.Diagnostics;
using Xunit;

namespace Pos.Tests.Infrastructure;

public sealed class StartupGuardTests : IDisposable
{
    private static readonly DateTime Started = new(2026, 12, 1, 9, 0, 0, DateTimeKind.Utc);
    private readonly string _folder = Directory.CreateTempSubdirectory("pos-guard-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private StartupGuard Guard(bool previousStillRunning = false) =>
        new(_folder, (_, _) => previousStillRunning, () => Started);

    [Theory]
    [InlineData(false, false, true)]   // died before its window showed
    [InlineData(true, false, false)]   // showed its window
    [InlineData(false, true, false)]   // still running: a second instance, not a failed start
    public void Next_start_chooses_safe_graphics_only_after_a_start_that_died_unseen(
        bool finished, bool stillRunning, bool safeGraphics)
    {
        var first = Guard();
        // The first start has no earlier start to judge, so it does not ask for safe graphics; a
        // second guard on the same folder then acts as the next start.
        Assert.False(first.BeginStart(100, Started));
        if (finished) first.StartFinished();

        Assert.Equal(safeGraphics, Guard(stillRunning).BeginStart(200, Started.AddMinutes(1)));
    }

    [Theory]
    [InlineData(unchecked((int)0x887A0005), true)]  // DXGI: device removed
    [InlineData(unchecked((int)0x80004005), false)] // a plain failure
    public void A_crash_carrying_a_graphics_error_turns_safe_graphics_on(int hresult, bool safeGraphics)
    {
        var guard = Guard();
        var crash = new InvalidOperationException("render thread failed", new COMException("driver", hresult));

        Assert.Equal(safeGraphics, guard.RecordCrash(crash, "render"));
        Assert.Equal(safeGraphics, guard.SafeGraphics);
    }
}
