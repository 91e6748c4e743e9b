/*
 * Drives a .bin firmware update of one CAN node through an IBootloaderTransport: it can stop the
 * running app, then scans for the node, switches it to write mode, erases, and streams the image
 * block by block with a CRC per block. It then switches the node to run mode and polls until the
 * node reports a running app. Every frame ID comes from CreateSendId(node, address), and replies
 * are matched by small predicates on the ID's low nibble, payload length and payload bytes. Baud
 * rate may change at three points, so each step talks at the rate set by the step before it. Any
 * failure throws, and the base class turns that into a failed response.
 */
using CanLink.Core;
using SyneZo.Core;

namespace SyneZo.Bootloader;

/// <summary>
/// .bin 升级协议.
/// </summary>
public class BinProtocol : BootloaderProtocolBase<BinBootloaderConfig>
{
    /// <summary>
    /// Bytes per data frame; the last frame of a block is zero-padded to this size.
    /// </summary>
    private const int FRAME_GROUP_SIZE = 8;

    /// <summary>
    /// Pause in milliseconds after the write-mode command, before the baud switch and the
    /// confirming query.
    /// </summary>
    private const int SWITCH_WRITE_MODE_DELAY_MS = 300;
    /// <summary>
    /// Used both around the run-mode command and as the listening window when checking that stopped
    /// software has gone quiet.
    /// </summary>
    private const int SWITCH_RUN_MODE_DELAY_MS = 100;

    private const int TIMEOUT_NODE_SCAN = 1500;
    private const int TIMEOUT_WRITE_OPEN = 1500;
    private const int TIMEOUT_DATA_ERASE = 1500;
    private const int TIMEOUT_DATA_WRITE_START = 1500;
    private const int TIMEOUT_DATA_WRITE_VERIFY = 1500;
    private const int TIMEOUT_STOP_VERIFY = 1500;
    /// <summary>
    /// Each status poll waits this long for a reply; polls repeat until the configured
    /// RunVerifyTimeout runs out.
    /// </summary>
    private const int VERIFY_QUERY_TIMEOUT_MS = 200;
    private const int VERIFY_RETRY_INTERVAL_MS = 200;
    private const int VERIFY_BOOT_CONFIRM_DELAY_MS = 500;

    protected override async Task RunCoreAsync(
        BinBootloaderConfig config,
        IBootloaderTransport transport,
        Action<string, LogLevel> log,
        Action<uint, double> progress,
        CancellationToken cts)
    {
        var channelIndex = transport.ChannelIndex;
        void Log(string message) => log(message, LogLevel.Info);

        // IsRecoverSoftware is only consulted inside the IsStopProgramCheck fallback at the end,
        // so on its own it has no effect.
        if (config.IsRecoverSoftware && !config.IsStopProgramCheck) {
            log("配置告警: 已启用 IsRecoverSoftware 但未启用 IsStopProgramCheck，恢复软件运行不会执行", LogLevel.Warn);
        }

        // Overwrite mode stops the running app at the app's current baud rate before any
        // bootloader command is sent.
        if (config.IsOverwrite) {
            await ApplyBaudRateSwitchAsync(config.CurrentAppBaudRate, BaudRateRole.CurrentApp, transport, Log, cts);
            await StopRunningSoftwareAsync(config, transport, Log, cts);
        }

        CheckCts(cts);
        log($"开始扫描节点是否存在", LogLevel.Info);
        var nodeScanMsg = CanFrame.Create(CreateSendId(config.Node, 3), [0x00], isCanFd: true);
        // success false means the frame could not be sent; responded false means no frame matching
        // IsNodeScanResponse arrived within 1500 ms. Matching frames are logged as firmware info
        // at Debug level.
        var (nodeScanSuccess, nodeScanResponded) = await transport.SendAndWaitAsync(nodeScanMsg, IsNodeScanResponse, TIMEOUT_NODE_SCAN, cts, f => LogFirmwareInfo(f, log, LogLevel.Debug));
        if (!nodeScanSuccess) { throw new Exception($"节点扫描命令发送异常"); }
        if (!nodeScanResponded) { throw new Exception($"未发现节点: {config.Node}"); }
        log($"节点扫描完成，节点\"{config.Node}\"存在", LogLevel.Info);

        CheckCts(cts);
        log($"开始切换写入模式", LogLevel.Info);
        // Address 5 with four 0x55 bytes requests write mode; the same address with four 0xAA
        // bytes (RunProgramAsync) requests run mode. No reply is awaited here.
        var writeModeMsg = CanFrame.Create(CreateSendId(config.Node, 5), [0x55, 0x55, 0x55, 0x55], isCanFd: true);
        await transport.SendAsync(writeModeMsg);
        await Task.Delay(SWITCH_WRITE_MODE_DELAY_MS, cts);

        await ApplyBaudRateSwitchAsync(config.BootloaderBaudRate, BaudRateRole.Bootloader, transport, Log, cts);

        // After the bootloader baud switch the same address-3 query is sent again, and only a
        // reply whose bytes 4..7 echo 0x55 confirms write mode.
        var writeEnableMsg = CanFrame.Create(CreateSendId(config.Node, 3), [0x00], isCanFd: true);
        var (writeEnableSuccess, writeEnableResponded) = await transport.SendAndWaitAsync(writeEnableMsg, IsWriteOpenResponse, TIMEOUT_WRITE_OPEN, cts);
        if (!writeEnableSuccess || !writeEnableResponded) { throw new Exception($"切换写入模式失败"); }
        log($"切换写入模式成功", LogLevel.Info);

        CheckCts(cts);
        // The file is read only after the node is in write mode, so a missing or unreadable file
        // fails with the node left in the bootloader.
        log($"开始读取固件文件", LogLevel.Info);
        var image = new BinFirmwareImage();
        image.Load(config.FilePath);
        var fileSize = (uint)image.FileSize;
        log($"固件文件读取完成，文件大小: {fileSize}字节", LogLevel.Info);

        CheckCts(cts);
        log($"开始擦除数据", LogLevel.Info);
        // The erase request carries the total file size as four bytes reversed from BitConverter
        // order, most significant first on a little-endian host; e.g. 1000 bytes gives 00 00 03
        // E8.
        var dataEraseMsg = CanFrame.Create(
            CreateSendId(config.Node, 0),
            [.. BitConverter.GetBytes(fileSize).Reverse()],
            true);
        var (eraseSuccess, eraseResponded) = await transport.SendAndWaitAsync(dataEraseMsg, IsDataEraseResponse, TIMEOUT_DATA_ERASE, cts);
        if (!eraseSuccess) { throw new Exception($"擦除数据命令发送异常"); }
        if (!eraseResponded) { throw new Exception($"数据擦除失败"); }
        log($"数据擦除完成", LogLevel.Info);

        CheckCts(cts);
        log($"开始写入固件文件", LogLevel.Info);

        var processedProgress = 0.0;
        var offset = 0;

        // Progress is the share of file bytes sent so far; e.g. a 600-byte file gives blocks of
        // 256, 256 and 88, reported as about 42.7, 85.3 and 100. An empty file has no blocks, so
        // the division never runs.
        for (var blockIndex = 0; blockIndex < image.Blocks.Count; blockIndex++) {
            CheckCts(cts);
            await WriteDataBlockAsync(config.Node, blockIndex, image.Blocks[blockIndex], transport, Log, cts);

            offset += image.Blocks[blockIndex].Length;
            processedProgress = (double)offset / fileSize * 100;
            progress?.Invoke(channelIndex, processedProgress);
        }

        // Sent after the loop as well, so 100 is reported even when there are no blocks.
        progress?.Invoke(channelIndex, 100);
        log($"固件文件写入完成", LogLevel.Info);

        log($"开始切换运行模式", LogLevel.Info);
        await RunProgramAsync(config.Node, transport, Log, cts);

        await ApplyBaudRateSwitchAsync(config.NewAppBaudRate, BaudRateRole.NewApp, transport, Log, cts);

        // false only means no status reply came before RunVerifyTimeout; a node that answers but
        // stays in Boot mode throws inside the verify step instead.
        var verified = await VerifyRunStatusAsync(config, transport, log, cts);
        if (!verified) {
            // Without IsStopProgramCheck an unanswered verify is a failure. With it, the node is
            // sent the stop message, must then answer a single status query with the run pattern,
            // and is optionally restarted through the bootloader.
            if (!config.IsStopProgramCheck) {
                throw new Exception("运行状态验证超时，设备无应答");
            }
            log("状态查询无应答，执行停止程序兜底检查", LogLevel.Warn);
            await StopRunningSoftwareAsync(config, transport, Log, cts);
            await QueryRunStatusAsync(config.Node, transport, log, cts);
            if (config.IsRecoverSoftware) {
                await RecoverRunningSoftwareAsync(config, transport, Log, cts);
            }
        }
    }

    /// <summary>
    /// Sends one block: a start frame on address 1 naming the block and its length, then the block
    /// plus its CRC in 8-byte frames on address 2, waiting for an acknowledgement only after the
    /// last frame.
    /// </summary>
    private async Task WriteDataBlockAsync(
        uint node,
        int blockIndex,
        byte[] blockData,
        IBootloaderTransport transport,
        Action<string> Log,
        CancellationToken cts)
    {
        // CRC-16/XMODEM of the block data, appended high byte first; e.g. a CRC of 0x1234 becomes
        // bytes 12 34.
        var checksum = ConvertIntToTwoBytes((uint)CrcTool.Calculate(CrcStandard.Crc16Xmodem, blockData));
        var completeData = new byte[blockData.Length + 2];
        Buffer.BlockCopy(blockData, 0, completeData, 0, blockData.Length);
        Buffer.BlockCopy(checksum, 0, completeData, blockData.Length, 2);

        // Length including the 2 CRC bytes, so a full block is 258.
        var totalLength = completeData.Length;

        var dataSendId = CreateSendId(node, 2);
        // Start frame layout: 00, block index high and low byte (only the low 16 bits of the index
        // fit), 00, then totalLength as four reversed BitConverter bytes; block 1 of 258 bytes
        // gives 00 00 01 00 00 00 01 02.
        var dataWriteStartMsg = CanFrame.Create(
            CreateSendId(node, 1),
            [0x00, (byte)((blockIndex >> 8) & 0xFF), (byte)(blockIndex & 0xFF), 0x00, .. BitConverter.GetBytes(totalLength).Reverse()],
            true);

        var (dataWriteStartSuccess, dataWriteStartResponded) = await transport.SendAndWaitAsync(dataWriteStartMsg, IsWriteStartResponse, TIMEOUT_DATA_WRITE_START, cts);
        if (!dataWriteStartSuccess || !dataWriteStartResponded) { throw new Exception($"开始写入数据失败，数据块 {blockIndex} 执行开始写入异常"); }

        CheckCts(cts);
        // Offset of the final frame; for 258 bytes, (257 / 8) * 8 = 256, so frames start at 0, 8,
        // ..., 256 and the last carries 2 bytes plus 6 zero bytes of padding.
        var lastFrameOffset = ((totalLength - 1) / FRAME_GROUP_SIZE) * FRAME_GROUP_SIZE;

        for (var j = 0; j < totalLength; j += FRAME_GROUP_SIZE) {
            CheckCts(cts);
            var chunkLength = Math.Min(FRAME_GROUP_SIZE, totalLength - j);
            var chunk = new byte[FRAME_GROUP_SIZE];
            Buffer.BlockCopy(completeData, j, chunk, 0, chunkLength);
            var frameMsg = CanFrame.Create(dataSendId, chunk, isCanFd: true);

            // Only the final frame waits for the node's empty code-8 acknowledgement; earlier
            // frames are sent back to back, and a failed send of any frame throws.
            if (j == lastFrameOffset) {
                var (writeSuccess, writeResponded) = await transport.SendAndWaitAsync(frameMsg, IsWriteVerifyResponse, TIMEOUT_DATA_WRITE_VERIFY, cts);
                if (!writeSuccess) { throw new Exception($"执行数据写入失败，数据块 {blockIndex} 执行写入异常"); }
                if (!writeResponded) { throw new Exception($"数据写入校验失败，数据块 {blockIndex} 执行校验异常"); }
            }
            else {
                var sendSuccess = await transport.SendAsync(frameMsg);
                if (!sendSuccess) { throw new Exception($"执行数据写入失败，数据块 {blockIndex} 执行写入异常"); }
            }
        }
    }

    /// <summary>
    /// Waits 100 ms, sends the four-0xAA run-mode command on address 5 and waits another 100 ms; no
    /// reply is awaited.
    /// </summary>
    private async Task RunProgramAsync(uint node, IBootloaderTransport transport, Action<string> Log, CancellationToken cts)
    {
        CheckCts(cts);
        await Task.Delay(SWITCH_RUN_MODE_DELAY_MS, cts);
        var runModeMsg = CanFrame.Create(CreateSendId(node, 5), [0xAA, 0xAA, 0xAA, 0xAA], isCanFd: true);
        Log("正在发送切换运行模式命令");
        var sendOk = await transport.SendAsync(runModeMsg);
        if (!sendOk) {
            throw new Exception("切换运行模式Can消息发送异常");
        }
        await Task.Delay(SWITCH_RUN_MODE_DELAY_MS, cts);
        Log("切换运行模式命令发送完成");
    }

    /// <summary>
    /// 运行状态验证：poll 0x03 查询直到收到回包。
    /// 回包 data[4]==0x55 表示设备仍在 Boot 模式，500ms 后复询一次确认。
    /// 返回 true 表示 App 已正常启动；返回 false 表示查询无应答（超时）。
    /// data[4]==0x55 时两次确认仍为 0x55 则抛异常（固件无法启动）；
    /// data[4]==0xAA 表示 App 已运行，返回 true。
    /// </summary>
    private async Task<bool> VerifyRunStatusAsync(
        BinBootloaderConfig config,
        IBootloaderTransport transport,
        Action<string, LogLevel> Log,
        CancellationToken cts)
    {
        // Same address-3 query used for the node scan; replies must pass IsStatusResponse (ID at
        // least 4096, low nibble 8, 8 data bytes).
        var queryMsg = CanFrame.Create(CreateSendId(config.Node, 3), [0x00], isCanFd: true);
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // The timeout is only checked at the top of the loop, so one round of query, confirm and
        // delays can run past RunVerifyTimeout.
        while (stopwatch.ElapsedMilliseconds < config.RunVerifyTimeout) {
            CheckCts(cts);
            CanFrame? resp = null;
            var (success, responded) = await transport.SendAndWaitAsync(
                queryMsg, IsStatusResponse, VERIFY_QUERY_TIMEOUT_MS, cts,
                frame => resp = frame);
            if (!success) {
                throw new Exception($"运行状态查询命令发送异常");
            }
            if (responded) {
                // Any status reply that lacks 0xAA in all of bytes 4..7 is handled as Boot mode,
                // not only one carrying 0x55.
                if (IsWriteCloseResponse(resp!.Value)) {
                    LogFirmwareInfo(resp.Value, Log, LogLevel.Success);
                    Log("运行状态验证通过，App 已运行", LogLevel.Success);
                    return true;
                }

                LogFirmwareInfo(resp.Value, Log, LogLevel.Warn);
                Log($"设备仍处于 Boot 模式，{VERIFY_BOOT_CONFIRM_DELAY_MS}ms 后复询确认", LogLevel.Warn);
                await Task.Delay(VERIFY_BOOT_CONFIRM_DELAY_MS, cts);

                CanFrame? confirm = null;
                var (confirmSuccess, confirmResponded) = await transport.SendAndWaitAsync(
                    queryMsg, IsStatusResponse, VERIFY_QUERY_TIMEOUT_MS, cts,
                    frame => confirm = frame);
                if (!confirmSuccess) {
                    throw new Exception($"运行状态查询命令发送异常");
                }
                // If the confirm query gets no reply, polling goes on without the retry delay;
                // only a second reply that still lacks the run pattern throws.
                if (confirmResponded && IsWriteCloseResponse(confirm!.Value)) {
                    LogFirmwareInfo(confirm.Value, Log, LogLevel.Success);
                    Log("运行状态验证通过，App 已运行", LogLevel.Success);
                    return true;
                }
                if (confirmResponded) {
                    LogFirmwareInfo(confirm!.Value, Log, LogLevel.Error);
                    throw new Exception("固件无法在此设备运行 (仍处于 Boot 模式)，设备可直接重新烧录");
                }
            }
            else {
                // No reply: wait 200 ms more, so an unanswered round takes about 400 ms.
                await Task.Delay(VERIFY_RETRY_INTERVAL_MS, cts);
            }
        }

        return false;
    }

    /// <summary>
    /// 停止程序兜底检查：发送 0x03 查询运行状态，验证设备最终仍为 App 模式。
    /// 无应答时抛出异常；data[4]==0x55 时抛出异常；data[4]==0xAA 表示验证通过。
    /// </summary>
    private async Task QueryRunStatusAsync(
        uint node,
        IBootloaderTransport transport,
        Action<string, LogLevel> Log,
        CancellationToken cts)
    {
        // A single query with the 1500 ms timeout; unlike the verify loop there is no retry, and
        // any reply without the run pattern throws.
        CheckCts(cts);
        Log("正在查询运行状态 (停止程序兜底)", LogLevel.Info);
        var queryMsg = CanFrame.Create(CreateSendId(node, 3), [0x00], isCanFd: true);
        CanFrame? resp = null;
        var (success, responded) = await transport.SendAndWaitAsync(
            queryMsg, IsStatusResponse, TIMEOUT_STOP_VERIFY, cts,
            frame => resp = frame);
        if (!success) { throw new Exception($"运行状态查询命令发送异常"); }
        if (!responded) { throw new Exception($"停止程序兜底检查失败，设备无应答"); }

        LogFirmwareInfo(resp!.Value, Log, LogLevel.Success);
        if (!IsWriteCloseResponse(resp.Value)) {
            throw new Exception("固件无法在此设备运行 (仍处于 Boot 模式)，设备可直接重新烧录");
        }

        Log("停止程序兜底检查通过，App 正在运行", LogLevel.Success);
    }

    private async Task StopRunningSoftwareAsync(
        BinBootloaderConfig config,
        IBootloaderTransport transport,
        Action<string> Log,
        CancellationToken cts)
    {
        CheckCts(cts);
        Log("正在发送停止软件运行命令");
        // OverwriteMsg is sent exactly as configured, not addressed through CreateSendId.
        var sendOk = await transport.SendAsync(config.OverwriteMsg);
        if (!sendOk) {
            throw new Exception("停止命令发送异常");
        }
        await Task.Delay(config.StopProgramCheckDelay, cts);

        // After StopProgramCheckDelay the bus must stay silent for 100 ms; the predicate accepts
        // every frame, so any frame the transport delivers in that window fails the stop.
        if (!config.IsSkipCheckRun) {
            var hasResponse = await transport.WaitResponseAsync(frame => true, SWITCH_RUN_MODE_DELAY_MS, cts);
            if (hasResponse) {
                throw new Exception($"软件运行停止失败");
            }
        }

        Log($"软件运行停止成功");
    }

    private async Task RecoverRunningSoftwareAsync(
        BinBootloaderConfig config,
        IBootloaderTransport transport,
        Action<string> Log,
        CancellationToken cts)
    {
        CheckCts(cts);
        Log("正在发送软件运行恢复命令");

        // Recovery re-enters write mode, switches to the bootloader baud rate, sends the address-3
        // query without awaiting a reply, waits RecoverSoftwareDelay, then sends run mode; the
        // baud rate is left at the bootloader setting.
        var writeMode = CanFrame.Create(CreateSendId(config.Node, 5), [0x55, 0x55, 0x55, 0x55], isCanFd: true);
        var sendOk = await transport.SendAsync(writeMode);
        if (!sendOk) { throw new Exception("软件运行恢复命令发送异常"); }

        await ApplyBaudRateSwitchAsync(config.BootloaderBaudRate, BaudRateRole.Bootloader, transport, Log, cts);

        var heartbeat = CanFrame.Create(CreateSendId(config.Node, 3), [0x00], isCanFd: true);
        sendOk = await transport.SendAsync(heartbeat);
        if (!sendOk) { throw new Exception("软件运行恢复命令发送异常"); }

        await Task.Delay(config.RecoverSoftwareDelay, cts);

        var runMode = CanFrame.Create(CreateSendId(config.Node, 5), [0xAA, 0xAA, 0xAA, 0xAA], isCanFd: true);
        sendOk = await transport.SendAsync(runMode);
        if (!sendOk) { throw new Exception("软件运行恢复命令发送异常"); }

        Log("软件运行恢复完成，内部软件已重启");
    }


    /// <summary>
    /// 生成发送标识符: targetBase + targetAddress.
    /// </summary>
    private static uint CreateSendId(uint baseId, uint targetAddress)
    {
        // Each decimal digit of node*10 + address becomes one hex nibble; e.g. node 12, address 3
        // gives 123, packed as 0x123. The thousands part is not reduced mod 10, so node 100,
        // address 2 gives 1002, packed as 0x1002.
        var decimalId = (baseId * 10) + targetAddress;
        return (decimalId / 1000 << 12) | ((decimalId / 100 % 10) << 8) | ((decimalId / 10 % 10) << 4) | (decimalId % 10);
    }

    /// <summary>
    /// 解析并输出固件版本回包.
    /// data[1..3] = "vMAJOR.MINOR.PATCH", data[4] == 0xAA → App, 其它 → Boot.
    /// </summary>
    private static void LogFirmwareInfo(CanFrame frame, Action<string, LogLevel> log, LogLevel level)
    {
        // Frames shorter than 5 bytes are ignored. Version bytes print in decimal, e.g. 1, 4, 0
        // gives v1.4.0; only byte 4 equal to 0xAA shows App.
        if (frame.DataLength < 5) { return; }
        var version = $"v{frame.Data.Span[1]}.{frame.Data.Span[2]}.{frame.Data.Span[3]}";
        var fileType = frame.Data.Span[4] == 0xAA ? "App" : "Boot";
        log($"固件类型: {fileType}，版本: {version}", level);
    }

    /// <summary>
    /// uint over 2 bytes to byte[] (big-endian).
    /// </summary>
    private static byte[] ConvertIntToTwoBytes(uint value)
    {
        // Bits above 16 are dropped; e.g. 0x1234 gives bytes 12 34.
        return [(byte)(value >> 8), (byte)value];
    }

    /// <summary>
    /// 取回包 Code (标识符低 4 位).
    /// </summary>
    private static byte GetCode(CanFrame frame) => (byte)(frame.Id & 0x0F);

    /// <summary>
    /// Status and node-scan replies are matched identically; the 4096 floor is required only here,
    /// not in the other predicates.
    /// </summary>
    private static bool IsStatusResponse(CanFrame frame)
        => frame.Id >= 4096 && GetCode(frame) == 0x08 && frame.DataLength == 8;

    private static bool IsNodeScanResponse(CanFrame frame)
        => frame.Id >= 4096 && GetCode(frame) == 0x08 && frame.DataLength == 8;

    private static bool IsWriteOpenResponse(CanFrame frame)
        => GetCode(frame) == 0x08 && frame.DataLength == 8
           && frame.Data.Span[4] == 0x55 && frame.Data.Span[5] == 0x55 && frame.Data.Span[6] == 0x55 && frame.Data.Span[7] == 0x55;

    /// <summary>
    /// Erase, write-start and final-frame acknowledgements look the same, a code-8 frame with no
    /// data, so they are told apart only by the step that awaits them.
    /// </summary>
    private static bool IsDataEraseResponse(CanFrame frame)
        => GetCode(frame) == 0x08 && frame.DataLength == 0;

    private static bool IsWriteStartResponse(CanFrame frame)
        => GetCode(frame) == 0x08 && frame.DataLength == 0;

    private static bool IsWriteVerifyResponse(CanFrame frame)
        => GetCode(frame) == 0x08 && frame.DataLength == 0;

    /// <summary>
    /// Bytes 4..7 all 0xAA echo the run-mode command pattern and mark a running app.
    /// </summary>
    private static bool IsWriteCloseResponse(CanFrame frame)
        => GetCode(frame) == 0x08 && frame.DataLength == 8
           && frame.Data.Span[4] == 0xAA && frame.Data.Span[5] == 0xAA && frame.Data.Span[6] == 0xAA && frame.Data.Span[7] == 0xAA;
}
