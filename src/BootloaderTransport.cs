using CanLink.Core;
using SyneZo.Core.Interfaces;

namespace SyneZo.Bootloader
{
    /// <summary>
    /// Bootloader CAN 协议通用工具类。
    /// <para>
    /// 将 CAN 帧的发送/接收及响应等待逻辑内聚到一处，
    /// 解决架构中 <c>CanService</c> 与 <c>SB2Protocol</c> 之间存在的循环依赖问题。
    /// </para>
    /// <para>
    /// 外部使用流程：
    /// <list type="number">
    ///   <item>
    ///     通过构造函数直接传入 <see cref="ICanChannel"/> 实例。<see cref="BootloaderTransport"/>
    ///     不感知 <c>ICanBusManager</c>，只依赖通道接口，便于单元测试与独立使用。
    ///   </item>
    ///   <item>
    ///     调用 <see cref="ProcessFrame"/> 逐帧处理总线收到的报文（在上位机收包循环中进行）。
    ///   </item>
    /// </list>
    /// </para>
    /// </summary>
    public partial class BootloaderTransport : IBootloaderTransport
    {

        private readonly ICanChannel _channel;
        private readonly ICanLog? _log;
        private readonly uint _channelIndex;
        private int _receivedFrameCount;

        /// <summary>
        /// Only one waiter exists at a time. ProcessFrame reads this field without the lock, so it
        /// is volatile; every write happens under _waiterLock.
        /// </summary>
        private volatile Waiter? _currentWaiter;
        private volatile bool _isAbsorbing;
        private CanBaudRate? _currentBaudRate;

        /// <summary>
        /// Guards the check-then-set of _currentWaiter so that two waits cannot both register.
        /// </summary>
        private readonly object _waiterLock = new();

        /// <summary>
        /// 获取本传输对象绑定的 CAN 通道号（从 0 开始）。
        /// 引导程序进度回调与日志均使用此值，与 Application 层保持一致。
        /// </summary>
        public uint ChannelIndex
        {
            get { return _channelIndex; }
        }

        /// <summary>
        /// <para>
        /// 获取自上一次 <see cref="ResetFrameCount"/> 以来，
        /// 已向 <see cref="ProcessFrame"/> 提交且被计数的报文帧数量。
        /// </para>
        /// </summary>
        public int ReceivedFrameCount
        {
            get
            {
                // The receive loop increments this count on another thread, so it is read with
                // Volatile.Read.
                return Volatile.Read(ref _receivedFrameCount);
            }
        }

        /// <summary>
        /// 构造函数。接收一个已打开的 CAN 通道，后续所有发送/接收操作均通过该通道进行。
        /// </summary>
        /// <param name="channel">已建立连接（<see cref="ICanChannel.IsConnected"/> 为 true）的 CAN 通道。</param>
        /// <param name="log">日志记录器（可选）。</param>
        /// <param name="channelIndex">通道号（从 0 开始）。</param>
        public BootloaderTransport(ICanChannel channel, ICanLog? log = null, uint channelIndex = 0)
        {
            _channel = channel ?? throw new ArgumentNullException(nameof(channel));
            _log = log;
            _channelIndex = channelIndex;
        }

        /// <summary>
        /// 向通道发送一帧报文。
        /// </summary>
        /// <param name="frame">待发送的 CAN 报文，由上位机主程序构造。</param>
        public async Task<bool> SendAsync(CanFrame frame)
        {
            try
            {
                await _channel.SendAsync(frame);
                _log?.CanInfo($"CAN{_channelIndex + 1} 发送成功 ID: {frame.Id:X} 报文: {ByteArrayToHexString(frame.Data.Span, frame.DataLength, " ")}");
                return true;
            }
            catch (Exception ex)
            {
                // Any send exception is logged and turned into false, so callers check the result
                // instead of catching.
                _log?.CanError($"CAN{_channelIndex + 1} 发送异常", ex);
                _log?.CanError($"CAN{_channelIndex + 1} 发送异常 ID: {frame.Id:X} 报文: {ByteArrayToHexString(frame.Data.Span, frame.DataLength, " ")}", null);
                return false;
            }
        }

        /// <summary>
        /// 异步等待指定条件的响应。
        /// <para>
        /// 通过 <c>ProcessFrame</c> 命中 waiter 或超时来结束，保证异常安全。
        /// 返回的 <see cref="Task{Boolean}"/> 完成后返回 <c>bool</c>。
        /// </para>
        /// </summary>
        /// <param name="predicate">判断报文是否为本次等待所期望的响应的谓词。</param>
        /// <param name="timeoutMs">超时时间（毫秒）。</param>
        /// <param name="cts">取消令牌，当取消信号触发时会立即退出。</param>
        /// <param name="onMatched">
        /// 可选回调。在 <c>ProcessFrame</c> 中命中本次 waiter 后、发出完成信号*之前*同步调用，
        /// 并将命中的那一帧作为唯一参数传出。适用于"在收到响应的同时解析帧内容"的场景，
        /// 避免调用方再单独订阅 <see cref="ICanChannel.FrameReceived"/>。
        /// 传入 <c>null</c> 表示不需要该回调。
        /// </param>
        public Task<bool> WaitResponseAsync(Func<CanFrame, bool> predicate, int timeoutMs, CancellationToken cts, Action<CanFrame>? onMatched = null)
        {
            if (predicate is null) throw new ArgumentNullException(nameof(predicate));

            var waiter = new Waiter(predicate, onMatched);

            // A second wait while one is registered throws InvalidOperationException rather than
            // replacing the first.
            lock (_waiterLock)
            {
                if (_currentWaiter != null)
                    throw new InvalidOperationException("已有等待者正在等待响应，不支持并发等待");
                _currentWaiter = waiter;
            }

            return WaitResponseCoreAsync(waiter, timeoutMs, cts);
        }
        
        public async Task<(bool SendSucceeded, bool WaitSucceeded)> SendAndWaitAsync(CanFrame sendFrame, Func<CanFrame, bool> predicate, int timeoutMs, CancellationToken cts, Action<CanFrame>? onMatched = null)
        {
            if (predicate is null) throw new ArgumentNullException(nameof(predicate));

            var waiter = new Waiter(predicate, onMatched);

            // The waiter is registered before the frame is sent, so a reply that arrives before
            // the send call returns is still matched.
            lock (_waiterLock)
            {
                if (_currentWaiter != null)
                    throw new InvalidOperationException("已有等待者正在等待响应，不支持并发等待");
                _currentWaiter = waiter;
            }

            if (!await SendAsync(sendFrame))
            {
                lock (_waiterLock)
                {
                    // Clear the slot only if it still holds this waiter, because ClearBuffer or a
                    // later wait may have replaced it.
                    if (ReferenceEquals(_currentWaiter, waiter))
                        _currentWaiter = null;
                }
                return (false, false);
            }

            bool result = await WaitResponseCoreAsync(waiter, timeoutMs, cts);
            return (true, result);
        }

        private async Task<bool> WaitResponseCoreAsync(Waiter waiter, int timeoutMs, CancellationToken cts)
        {
            try
            {
                // 若命中逻辑在 WaitResponseAsync 返回前已触发（极端竞争），直接返回成功
                if (waiter.IsMatched)
                    return true;

                // A timeout raises TimeoutException. Cancellation raises
                // OperationCanceledException, which is not caught and reaches the caller after
                // cleanup. A timeout of -1 means no time limit.
                await waiter.Completion.WaitAsync(TimeSpan.FromMilliseconds(timeoutMs), cts);
                return true;
            }
            catch (TimeoutException)
            {
                // 超时时若响应已命中，仍视为成功
                return waiter.IsMatched;
            }
            finally
            {
                // 清理 waiter 引用（超时/取消路径需手动清理）
                lock (_waiterLock)
                {
                    if (ReferenceEquals(_currentWaiter, waiter))
                        _currentWaiter = null;
                }
            }
        }

        /// <summary>
        /// One-shot match state. The completion is only ever set to true, so a completed task
        /// always means matched. Continuations run asynchronously, so the waiting code does not
        /// resume inside ProcessFrame on the receive thread.
        /// </summary>
        private class Waiter
        {
            public Func<CanFrame, bool> Predicate { get; }
            public Action<CanFrame>? OnMatched { get; }
            public Task<bool> Completion => _completion.Task;
            public bool IsMatched => _completion.Task.IsCompleted;
            private readonly TaskCompletionSource<bool> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            public Waiter(Func<CanFrame, bool> predicate, Action<CanFrame>? onMatched)
            {
                Predicate = predicate;
                OnMatched = onMatched;
            }
            /// <summary>
            /// TrySetResult ignores repeat calls, so a second matching frame has no effect.
            /// </summary>
            public void MarkMatched() => _completion.TrySetResult(true);
        }

        /// <summary>
        /// 切换 CAN 波特率。波特率未变化时跳过切换并返回 <c>false</c>。
        /// </summary>
        /// <param name="baudRate">目标波特率配置。</param>
        public async Task<bool> UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cts)
        {
            // _currentBaudRate starts as null, so the first call always switches the channel.
            if (_currentBaudRate == baudRate)
            {
                _log?.CanInfo($"CAN{_channelIndex + 1} 波特率未变化 ({baudRate})，跳过切换");
                return false;
            }

            try
            {
                await _channel.UpdateBaudRateAsync(baudRate);
                // The cache is updated only after the channel accepts the rate. On failure it
                // keeps the old value and the next call tries again.
                _currentBaudRate = baudRate;
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception($"切换波特率\"{baudRate}\"失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// 重置当前总线波特率到 <paramref name="baudRate"/>。
        /// </summary>
        /// <param name="baudRate">激活后应用的波特率。</param>
        public void SetCurrentBaudRate(CanBaudRate baudRate)
        {
            // Only the cached rate changes; the channel is untouched. A later UpdateBaudRateAsync
            // with the same rate is then skipped.
            _currentBaudRate = baudRate;
        }

        /// <summary>
        /// <para>
        /// 重置帧计数（设为 0）。
        /// </para>
        /// <para>
        /// 通常在开始一次新的收包流程前调用，与 <see cref="ReceivedFrameCount"/> 配套使用。
        /// </para>
        /// </summary>
        public void ResetFrameCount()
        {
            Interlocked.Exchange(ref _receivedFrameCount, 0);
        }

        /// <summary>
        /// <para>
        /// 进入吸收模式：之后收到的所有报文将总是被计入帧数，
        /// 报文内容可忽略，不会对 RunAsync 产生影响。
        /// </para>
        /// <para>
        /// 适用于高速烧录等需要并发发送大量数据的场景。
        /// </para>
        /// </summary>
        public void BeginAbsorb() => _isAbsorbing = true;

        /// <summary>
        /// <para>
        /// 退出吸收模式。
        /// </para>
        /// </summary>
        public void EndAbsorb() => _isAbsorbing = false;

        /// <summary>
        /// <para>
        /// 清空缓冲区：终止吸收模式并取消当前等待的匹配条件。
        /// </para>
        /// </summary>
        public void ClearBuffer()
        {
            // The dropped waiter is not completed. A wait still pending on it ends only by
            // cancellation or by timeout, and a timeout returns false unless the waiter had
            // already matched.
            _isAbsorbing = false;
            lock (_waiterLock)
            {
                _currentWaiter = null;
            }
        }

        /// <summary>
        /// <para>
        /// 上位机收到 CAN 帧后调用此方法。
        /// 仅在存在等待者或处于吸收模式时计数并处理当前报文。
        /// </para>
        /// </summary>
        /// <param name="frame">收到的 CAN 报文。</param>
        /// <returns><c>true</c> 表示该帧已被计数并处理；<c>false</c> 表示当前既无等待者也未处于吸收模式。</returns>
        public bool ProcessFrame(CanFrame frame)
        {
            // Read the field once so the checks below use one instance even if another thread
            // clears it meanwhile.
            var waiter = _currentWaiter;
            if (waiter is null && !_isAbsorbing)
                return false;

            // Every frame is counted whatever its ID or content. This includes frames that do not
            // match and frames that arrive after a match, and the high-speed loss check relies on
            // it.
            Interlocked.Increment(ref _receivedFrameCount);

            _log?.CanInfo($"CAN{_channelIndex + 1} 接收成功 ID: {frame.Id:X} 报文: {ByteArrayToHexString(frame.Data.Span, frame.DataLength, " ")}");

            if (waiter != null && !waiter.IsMatched)
            {
                try
                {
                    if (waiter.Predicate(frame))
                    {
                        // The callback runs before the task completes, so data it parses is ready
                        // when the waiting code resumes.
                        waiter.OnMatched?.Invoke(frame);
                        waiter.MarkMatched();
                    }
                }
                catch
                {
                    // 谓词或回调抛出异常时忽略，后续帧继续尝试
                }
            }

            return true;
        }

        /// <summary>
        /// 前 <paramref name="length"/> 个字节转为两位大写十六进制，以 <paramref name="separator"/> 连接，如 "01 0A FF"。
        /// </summary>
        private static string ByteArrayToHexString(ReadOnlySpan<byte> data, int length, string separator)
        {
            return string.Join(separator, data[..length].ToArray().Select(b => b.ToString("X2")));
        }
    }
}
