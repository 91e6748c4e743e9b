/*
 * Entry point that owns one transport, forwards received frames and baud-rate changes to it, and
 * runs a chosen protocol with a config, supplying fallback log and progress callbacks when none
 * are set.
 */
using CanLink.Core;
using SyneZo.Core.Interfaces;
using SyneZo.Core.Models;

namespace SyneZo.Bootloader;

public class BootloaderEngine
{
    private readonly IBootloaderTransport _transport;
    private readonly ICanLog? _log;

    public Action<string, LogLevel>? LogEvent {
        get; set;
    }
    public Action<uint, double>? ProgressEvent {
        get; set;
    }

    public BootloaderEngine(ICanChannel canChannel, ICanLog? log = null, uint channelIndex = 0)
    {
        _transport = new BootloaderTransport(canChannel, log, channelIndex);
        _log = log;
    }

    public BootloaderEngine(IBootloaderTransport transport, ICanLog? log = null)
    {
        _transport = transport ?? throw new ArgumentNullException(nameof(transport));
        _log = log;
    }

    public bool ProcessFrame(CanFrame frame) => _transport.ProcessFrame(frame);

    public void SetCurrentBaudRate(CanBaudRate baudRate) => _transport.SetCurrentBaudRate(baudRate);

    public async Task<BaseResponse> RunAsync<TConfig>(TConfig config, IBootloaderProtocol<TConfig> protocol, CancellationToken cts = default)
        where TConfig : BootloaderConfig
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(protocol);

        // An empty or whitespace path returns a failed response before any frame is sent.
        if (string.IsNullOrWhiteSpace(config.FilePath)) {
            return new BaseResponse(new ArgumentException("文件路径不能为空"), "文件路径不能为空");
        }

        // The event properties are read once here, so changing them during a run does not affect
        // it; without LogEvent, messages go to the ICanLog at Info with their level dropped, and
        // without ProgressEvent progress is discarded.
        return await protocol.RunAsync(config, _transport, LogEvent ?? ((msg, _) => _log?.Info(msg)), ProgressEvent ?? ((_, _) => { }), cts);
    }
}
