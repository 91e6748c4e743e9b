/*
 * Runs a firmware download over CAN: it loads an S19 image, starts the bootloader, switches it to
 * write mode, sends each record as payloads ending with a per-record end command, and then
 * commands the target to run. Each command-and-reply step goes through the transport's single
 * waiter via SendAndWaitAsync. A failed send or a missed reply throws. In high-speed mode only the
 * first payload of each record waits for its reply, while absorb mode counts the rest. When batch
 * writing is also off, the total count is checked against a precomputed figure to detect lost
 * frames.
 */
using CanLink.Core;
using SyneZo.Core.Models;

namespace SyneZo.Bootloader
{
    public class S19Protocol : BootloaderProtocolBase<S19BootloaderConfig>
    {
        private const uint START_BOOTLOADER_ID = 0x1B00F5F4; // 启动引导程序命令
        private const uint COMMAND_ID = 0x1B01F5F4; // 命令帧
        private const uint RESPONSE_ID = 0x1B01F4F5; // 引导程序响应

        private const byte OPCODE_START = 0xAA; // 进入 Bootloader 命令
        private const byte OPCODE_SWITCH_WRITE_MODE= 0xFF;// 切换写入模式命令
        private const byte OPCODE_WRITE_DATA_END = 0xFE; // 写入数据结束 
        private const byte OPCODE_END_BOOTLOADER = 0xFB; // 运行程序命令

        /// <summary>
        /// Reply codes read from the first data byte of a RESPONSE_ID frame: write mode and
        /// payloads answer C3, each record end needs both C2 and C3, and the run command answers
        /// C1.
        /// </summary>
        private const byte RESP_C1 = 0xC1;
        private const byte RESP_C2 = 0xC2;
        private const byte RESP_C3 = 0xC3;

        /// <summary>
        /// Reply timeouts in milliseconds; in high-speed mode the record end wait uses
        /// TIMEOUT_WRITE_DATA instead.
        /// </summary>
        private const int TIMEOUT_SWITCH_MODE = 1500;
        private const int TIMEOUT_WRITE_DATA = 5000;
        private const int TIMEOUT_WRITE_DATA_END = 1500;
        private const int TIMEOUT_END_BOOTLOADER = 1500;

        /// <summary>
        /// No reply is awaited after the start command, so this fixed pause in milliseconds stands
        /// in for it.
        /// </summary>
        private const int START_BOOTLOADER_DELAY = 2000;

        protected override async Task RunCoreAsync(
            S19BootloaderConfig config,
            IBootloaderTransport transport,
            Action<string, LogLevel> log,
            Action<uint, double> progress,
            CancellationToken cts)
        {
            void Log(string message, LogLevel level = LogLevel.Info) => log(message, level);

            // 记录通道号，保证 Application 端和 BootloaderTransport 使用同一值
            uint channelIndex = transport.ChannelIndex;

            Log("开始加载文件");
            S19FirmwareImage image = new();
            image.Load(config.FilePath);
            Log("文件加载完成");

            // 计算期望收包帧数量
            int expectedFrameCount = 0;
            if (config.IsHighSpeed && !config.IsBatchWrite)
            {
                // 帧计算规则：1.写入模式响应帧 + 所有 Record 的 Can 包计数 + Record 个数 * 2 + 1 个结束帧
                expectedFrameCount = 1 + image.Records.Sum(r => r.DataCan.Count) + image.Records.Count * 2 + 1;
                Log($"应收帧数量: {expectedFrameCount}");
            }

            CheckCts(cts);

            #region 启动 Bootloader
            Log("开始发送启动Bootloader命令");
            CanFrame startFrame = CanFrame.Create(START_BOOTLOADER_ID, [OPCODE_START, OPCODE_START], true);
            if (!await transport.SendAsync(startFrame))
            {
                throw new Exception("启动Bootloader命令发送失败");
            }

            await Task.Delay(START_BOOTLOADER_DELAY, cts);
            Log("启动Bootloader命令发送成功");

            // The final loss check counts only frames received from write mode onwards.
            transport.ResetFrameCount(); // 重置收包计数
            #endregion

            CheckCts(cts);

            #region 切换为写入模式
            Log("开始切换写入模式");
            CanFrame writeModeFrame = CanFrame.Create(COMMAND_ID, [OPCODE_SWITCH_WRITE_MODE], true);
            // The waiter is installed before the frame is sent, so a fast C3 reply is still
            // matched.
            var (writeModeSendSucceeded, writeModeWaitSucceeded) = await transport.SendAndWaitAsync(writeModeFrame, IsC3Response, TIMEOUT_SWITCH_MODE, cts);
            if (!writeModeSendSucceeded || !writeModeWaitSucceeded)
            {
                throw new Exception("切换写入模式失败");
            }
            Log("切换写入模式成功");
            #endregion

            CheckCts(cts);

            #region 开始写入
            Log("开始写入数据");
            // Progress is weighted by record characters, not by record count.
            int totalDataCount = image.Records.Sum(r => r.DataS19.Count);
            int processedDataCount = 0;
            foreach (var record in image.Records)
            {
                // Absorb mode counts every reply of this record even when no waiter is installed;
                // the ClearBuffer call after the record leaves it again.
                if (config.IsHighSpeed)
                {
                    // 开启吸收模式，所有收到的帧都会被计数
                    transport.BeginAbsorb();
                }

                // 写入当前 Record 数据（高速模式下仅首帧等待响应）
                bool isFirstWriteInRecord = true;
                // Each payload of this record gets one reply, counted from here.
                int recordFrameCount = transport.ReceivedFrameCount + record.DataCan.Count;
                foreach (var payload in record.DataCan)
                {
                    CheckCts(cts);

                    CanFrame writeFrame = CanFrame.Create(COMMAND_ID, payload, true);

                    // Normal mode waits for a C3 after each payload; high-speed mode waits only
                    // for the first and sends the rest back to back.
                    if (isFirstWriteInRecord || !config.IsHighSpeed)
                    {
                        var (writeSendSucceeded, writeWaitSucceeded) = await transport.SendAndWaitAsync(writeFrame, IsC3Response, TIMEOUT_WRITE_DATA, cts);
                        if (!writeSendSucceeded || !writeWaitSucceeded)
                        {
                            throw new Exception("数据写入失败");
                        }

                        isFirstWriteInRecord = false;
                    }
                    else
                    {
                        if (!await transport.SendAsync(writeFrame))
                        {
                            throw new Exception("数据写入命令发送失败");
                        }
                    }
                }

                if(config.IsHighSpeed)
                {
                    // Where the count is checked, wait until every payload reply of this record is
                    // counted, so that none arrives after absorb mode ends or reaches the end wait.
                    // A lost reply ends the wait by timeout and then fails the loss check.
                    long deadline = Environment.TickCount64 + TIMEOUT_WRITE_DATA;
                    // The loop ends on its own when the deadline passes, without throwing; only
                    // the final count check can then fail the run.
                    while (!config.IsBatchWrite && transport.ReceivedFrameCount < recordFrameCount && Environment.TickCount64 < deadline)
                    {
                        await Task.Delay(1, cts);
                    }

                    // 清空缓冲区，防止 WRITE_DATA_END 的响应等待被前一行数据触发
                    transport.ClearBuffer();
                }

                // 每个 Record 后的结束帧：同一个 ID (COMMAND_ID=0x1B01F5F4)，
                // 但可能返回 C2 和 C3 两种不同响应，需要等待两个都收到。
                bool gotC2 = false, gotC3 = false;
                CanFrame endFrame = CanFrame.Create(COMMAND_ID, [OPCODE_WRITE_DATA_END], true);
                int writeDataEndTimeout = config.IsHighSpeed ? TIMEOUT_WRITE_DATA : TIMEOUT_WRITE_DATA_END;
                // gotC2 and gotC3 are fresh for each record, so the two replies may come in either
                // order and in separate frames.
                var (endSendSucceeded, endWaitSucceeded) = await transport.SendAndWaitAsync(endFrame, frame =>
                {
                    if (IsResponseId(frame))
                    {
                        byte response = frame.Data.Span[0];
                        if (response == RESP_C2) gotC2 = true;
                        if (response == RESP_C3) gotC3 = true;
                        return gotC2 && gotC3;
                    }
                    return false;
                }, writeDataEndTimeout, cts);
                if (!endSendSucceeded || !endWaitSucceeded)
                {
                    throw new Exception("数据写入结束失败");
                }

                // Records of 20 and 30 characters report 40 and then 100; with no records the loop
                // never runs, so nothing is divided by zero.
                processedDataCount += record.DataS19.Count;
                // 传递 channelIndex，让 Application 层可以正确路由到对应 CAN 通道的日志
                progress?.Invoke(channelIndex, (double)processedDataCount / totalDataCount * 100);
            }
            Log("数据写入完成");
            #endregion

            CheckCts(cts);

            #region 切换为运行模式
            Log("正在切换运行模式");
            CanFrame runModeFrame = CanFrame.Create(COMMAND_ID, [OPCODE_END_BOOTLOADER], true);
            var (runModeSendSucceeded, runModeWaitSucceeded) = await transport.SendAndWaitAsync(runModeFrame, IsC1Response, TIMEOUT_END_BOOTLOADER, cts);
            if (!runModeSendSucceeded || !runModeWaitSucceeded)
            {
                throw new Exception("切换运行模式失败");
            }
            Log("切换运行模式成功");
            #endregion

            // 高速烧录模式下比对收包数量，以检查是否丢包
            if (config.IsHighSpeed && !config.IsBatchWrite)
            {
                // For example, 11 counted frames against 12 expected means one reply was never
                // seen, and the run fails even though the target has switched to run mode.
                int actualFrames = transport.ReceivedFrameCount;
                Log($"实际收包帧数量: {actualFrames}，应收帧数量: {expectedFrameCount}");
                if (actualFrames != expectedFrameCount)
                {
                    throw new Exception($"烧录失败，收包帧数量不一致 (实际 {actualFrames} / 预期 {expectedFrameCount})，烧录丢包");
                }
            }

            // Also reports 100 when the image has no records and the loop never reported progress.
            progress?.Invoke(channelIndex, 100);
        }

        private static bool IsResponseId(CanFrame frame)
        {
            return frame.Id == RESPONSE_ID;
        }

        private static bool IsC3Response(CanFrame frame)
        {
            // The && check reads the first data byte only after the ID matches.
            return IsResponseId(frame) && frame.Data.Span[0] == RESP_C3;
        }

        private static bool IsC1Response(CanFrame frame)
        {
            return IsResponseId(frame) && frame.Data.Span[0] == RESP_C1;
        }
    }
}
