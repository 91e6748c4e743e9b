using CanLink.Core;
using Stubs;
using SyneZo.Core.Interfaces;

namespace SyneZo.Bootloader.Tests;

public class FlashTests
{
    private const uint Node = 1;
    private const uint StopId = 0x7FF;

    private readonly SimulatedEcuChannel _channel = new(Node) { StopId = StopId };
    private readonly RecordingLog _log = new();
    private readonly BootloaderEngine _engine;
    private readonly List<string> _messages = [];
    private readonly List<double> _progress = [];

    public FlashTests()
    {
        _engine = new BootloaderEngine(_channel, _log)
        {
            LogEvent = (message, _) => _messages.Add(message),
            ProgressEvent = (_, percent) => _progress.Add(percent),
        };
        _channel.FrameReceived += (_, frame) => _engine.ProcessFrame(frame);
    }

    private static string TempFile(byte[] content)
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>
    /// Multiplying by 7 and wrapping to a byte gives 600 bytes that differ from a plain counter.
    /// </summary>
    private static readonly byte[] Firmware = [.. Enumerable.Range(0, 600).Select(i => (byte)(i * 7))];

    /// <summary>
    /// Each call writes a fresh temp file.
    /// </summary>
    private BinBootloaderConfig BinConfig() => new() { FilePath = TempFile(Firmware), Node = Node };

    private BinBootloaderConfig OverwriteConfig()
    {
        var config = BinConfig();
        config.IsOverwrite = true;
        // The overwrite message uses the same id the simulated channel was given as StopId.
        config.OverwriteMsg = CanFrame.Create(StopId, [0x01], false);
        // A zero delay makes the stop-program check run at once.
        config.StopProgramCheckDelay = 0;
        return config;
    }

    private static readonly string[] S19Lines =
    [
        "S00600004844521B",
        "S11400000102030405060708090A0B0C0D0E0F101152",
        "",
        "S11400110102030405060708090A0B0C0D0E0F101141",
        "S9030000FC",
    ];

    [Fact]
    public async Task Bin_WritesFileIntoDeviceMemory()
    {
        var response = await _engine.RunAsync(BinConfig(), new BinProtocol());

        Assert.True(response.IsSuccess, response.Message);
        Assert.Equal(Firmware, _channel.Memory);
        // The final progress report must be exactly 100.
        Assert.Equal(100, _progress[^1]);
    }

    [Fact]
    public async Task Bin_Overwrite_StopsAppAndSwitchesAllThreeBaudRates()
    {
        var config = OverwriteConfig();
        config.CurrentAppBaudRate = new BaudRateSwitchPoint { IsEnabled = true, BaudRate = CanBaudRate.Kbps250 };
        config.BootloaderBaudRate = new BaudRateSwitchPoint { IsEnabled = true, BaudRate = CanBaudRate.Mbps1 };
        config.NewAppBaudRate = new BaudRateSwitchPoint { IsEnabled = true, BaudRate = CanBaudRate.Kbps500 };

        var response = await _engine.RunAsync(config, new BinProtocol());

        Assert.True(response.IsSuccess, response.Message);
        // The channel ends at the new-app rate, so the last switch went to NewAppBaudRate.
        Assert.Equal(CanBaudRate.Kbps500, _channel.BaudRate);
        Assert.Contains(_messages, m => m.Contains("Bootloader 波特率 -> Mbps1"));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Bin_SilentApp_FailsUnlessStopProgramFallbackIsOn(bool isStopProgramCheck)
    {
        _channel.AppAnswersQuery = false;
        var config = OverwriteConfig();
        // The device never answers the query, so this timeout always expires; the short value
        // keeps the failure quick.
        config.RunVerifyTimeout = 300;
        config.IsStopProgramCheck = isStopProgramCheck;
        config.IsRecoverSoftware = true;

        var response = await _engine.RunAsync(config, new BinProtocol());

        // The outcome depends only on the stop-program fallback. Recovery is checked only when the
        // fallback passes.
        Assert.Equal(isStopProgramCheck, response.IsSuccess);
        if (isStopProgramCheck)
        {
            Assert.Contains(_messages, m => m.Contains("停止程序兜底检查通过"));
            Assert.Contains(_messages, m => m.Contains("软件运行恢复完成"));
        }
        else
        {
            Assert.Equal("固件写入失败: 运行状态验证超时，设备无应答", response.Message);
        }
    }

    [Fact]
    public async Task Bin_MissingNode_FailsNamingIt()
    {
        var config = BinConfig();
        // No simulated device has node 7, so the node search fails and names it.
        config.Node = 7;

        var response = await _engine.RunAsync(config, new BinProtocol());

        Assert.False(response.IsSuccess);
        Assert.Equal("固件写入失败: 未发现节点: 7", response.Message);
    }

    [Theory]
    [InlineData(false, false, 0)]
    [InlineData(true, false, 0)]
    [InlineData(true, true, 0)]
    [InlineData(true, false, 20)]
    public async Task S19_SendsEveryRecordButS0AndBlankLines(bool isHighSpeed, bool isBatchWrite, int replyDelayMs)
    {
        // With late replies, a slow progress handler must not let any of them go uncounted.
        _channel.ReplyDelayMs = replyDelayMs;
        // The handler blocks three times the reply delay, so replies arrive while progress is
        // still being reported.
        _engine.ProgressEvent = (_, _) => Thread.Sleep(replyDelayMs * 3);
        var path = TempFile([]);
        File.WriteAllLines(path, S19Lines);
        var config = new S19BootloaderConfig { FilePath = path, IsHighSpeed = isHighSpeed, IsBatchWrite = isBatchWrite };

        var response = await _engine.RunAsync(config, new S19Protocol());

        Assert.True(response.IsSuccess, response.Message);
        // The S0 record and the blank line are dropped, and the S9 terminator is still sent.
        Assert.Equal([S19Lines[1], S19Lines[3], S19Lines[4]], _channel.Records);
        // The frame-count summary is logged only in high-speed mode without batch writes.
        Assert.Equal(isHighSpeed && !isBatchWrite, _messages.Contains("CAN_1: 实际收包帧数量: 22，应收帧数量: 22"));
    }

    [Fact]
    public async Task Engine_RefusesBlankPath_WithoutSendingAnything()
    {
        // A whitespace path must be rejected before any CAN traffic, which the empty CanMessages
        // shows.
        var response = await _engine.RunAsync(new BinBootloaderConfig { FilePath = " ", Node = Node }, new BinProtocol());

        Assert.False(response.IsSuccess);
        Assert.IsType<ArgumentException>(response.Exception);
        Assert.Empty(_log.CanMessages);
    }

    [Fact]
    public async Task Engine_Cancelled_ReturnsCancelledResponse_LoggedToICanLogWithoutLogEvent()
    {
        // No LogEvent is set, so the cancel message can reach only ICanLog, with the CAN_1 prefix.
        var engine = new BootloaderEngine(_channel, _log);

        // The token is already cancelled when the run starts.
        var response = await engine.RunAsync(BinConfig(), new BinProtocol(), new CancellationToken(true));

        Assert.False(response.IsSuccess);
        Assert.IsType<OperationCanceledException>(response.Exception);
        Assert.Equal("固件写入任务被取消", response.Message);
        Assert.Equal(["CAN_1: 固件写入任务被取消"], _log.InfoMessages);
    }

    private class RecordingLog : ICanLog
    {
        public List<string> InfoMessages { get; } = [];
        public List<string> CanMessages { get; } = [];
        public void Info(string message) => InfoMessages.Add(message);
        public void CanInfo(string message) => CanMessages.Add(message);
        public void CanError(string message, Exception? exception) => CanMessages.Add(message);
    }
}
