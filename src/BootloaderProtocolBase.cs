/*
 * Shared run wrapper for bootloader protocols: RunAsync calls the subclass's RunCoreAsync,
 * prefixes every log line with a 1-based channel name, and turns success, cancellation or any
 * exception from RunCoreAsync into a BaseResponse instead of throwing. Subclasses call the
 * baud-rate switch and cancellation helpers between steps.
 */
using SyneZo.Core.Models;

namespace SyneZo.Bootloader;

public abstract class BootloaderProtocolBase<TConfig> : IBootloaderProtocol<TConfig>
    where TConfig : BootloaderConfig
{
    private const int BAUD_RATE_SETTLE_DELAY_MS = 500;

    protected abstract Task RunCoreAsync(TConfig config, IBootloaderTransport transport, Action<string, LogLevel> log, Action<uint, double> progress, CancellationToken cts);

    public async Task<BaseResponse> RunAsync(TConfig config, IBootloaderTransport transport, Action<string, LogLevel> log, Action<uint, double> progress, CancellationToken cts)
    {
        var channelIndex = transport.ChannelIndex;
        // Channel index 0 is shown as CAN_1.
        void OutputLog(string message, LogLevel level = LogLevel.Info)
            => log($"CAN_{channelIndex + 1}: {message}", level);

        try {
            await RunCoreAsync(config, transport, OutputLog, progress, cts);
            return new BaseResponse("固件写入成功");
        }
        catch (OperationCanceledException) {
            OutputLog($"固件写入任务被取消", LogLevel.Warn);
            return new BaseResponse(new OperationCanceledException(), "固件写入任务被取消");
        }
        catch (Exception ex) {
            OutputLog($"固件写入失败: {ex.Message}", LogLevel.Error);
            return new BaseResponse(ex, $"固件写入失败: {ex.Message}");
        }
    }

    /// <summary>
    /// 应用波特率切换：仅在 SwitchPoint.IsEnabled=true 时切换，并 sleep 给总线恢复。
    /// </summary>
    protected static async Task ApplyBaudRateSwitchAsync(
        BaudRateSwitchPoint? switchPoint,
        BaudRateRole role,
        IBootloaderTransport transport,
        Action<string> Log,
        CancellationToken cts)
    {
        if (switchPoint == null || !switchPoint.IsEnabled) { return; }
        CheckCts(cts);
        Log($"切换波特率 ({DescribeRole(role)} -> {switchPoint.BaudRate})");
        // A failed switch is neither retried nor treated as an error; only the 500 ms settle pause
        // is skipped and the protocol carries on.
        var success = await transport.UpdateBaudRateAsync(switchPoint.BaudRate, cts);
        if (success) {
            await Task.Delay(BAUD_RATE_SETTLE_DELAY_MS, cts);
        }
    }

    private static string DescribeRole(BaudRateRole role) => role switch
    {
        BaudRateRole.CurrentApp => "当前 App 波特率",
        BaudRateRole.Bootloader => "Bootloader 波特率",
        BaudRateRole.NewApp => "新 App 波特率",
        _ => role.ToString(),
    };

    protected static void CheckCts(CancellationToken cts)
    {
        if (cts.IsCancellationRequested) {
            throw new OperationCanceledException(cts);
        }
    }
}
