using CanLink.Core;
using Stubs;

namespace SyneZo.Bootloader.Tests;

public class TransportTests
{
    private readonly BootloaderTransport _transport = new(new SimulatedEcuChannel(1));
    private readonly CanFrame _frame = CanFrame.Create(0x123, [0x01], false);

    [Fact]
    public async Task SecondWaitWhileOneIsRegistered_Throws()
    {
        // Only one wait may be registered at a time.
        var pending = _transport.WaitResponseAsync(_ => true, 1000, default);

        await Assert.ThrowsAsync<InvalidOperationException>(() => _transport.WaitResponseAsync(_ => true, 1000, default));
        // Any frame matches the predicate, so it completes the pending wait.
        Assert.True(_transport.ProcessFrame(_frame));
        Assert.True(await pending);
    }

    [Fact]
    public void ProcessFrame_CountsOnlyWhileWaitingOrAbsorbing_AndClearBufferEndsAbsorb()
    {
        // With no wait or absorb active, a frame is not consumed.
        Assert.False(_transport.ProcessFrame(_frame));

        _transport.BeginAbsorb();
        Assert.True(_transport.ProcessFrame(_frame));
        Assert.True(_transport.ProcessFrame(CanFrame.Create(0x456, [], false)));
        Assert.Equal(2, _transport.ReceivedFrameCount);

        // ClearBuffer ends absorbing but leaves ReceivedFrameCount at 2.
        _transport.ClearBuffer();
        Assert.False(_transport.ProcessFrame(_frame));
        Assert.Equal(2, _transport.ReceivedFrameCount);
    }

    [Fact]
    public async Task UpdateBaudRate_SkipsTheRateAlreadySet()
    {
        Assert.True(await _transport.UpdateBaudRateAsync(CanBaudRate.Kbps500, default));
        // Setting the same rate again is skipped and returns false.
        Assert.False(await _transport.UpdateBaudRateAsync(CanBaudRate.Kbps500, default));
    }
}
