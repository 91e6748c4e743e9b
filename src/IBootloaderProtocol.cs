using CanLink.Core;
using SyneZo.Core.Models;

namespace SyneZo.Bootloader
{
    /// <summary>
    /// 定义bootloader协议操作接口
    /// </summary>
    public interface IBootloaderProtocol<TConfig> where TConfig : BootloaderConfig
    {
        /// <summary>
        /// 执行bootloader协议操作
        /// </summary>
        /// <param name="config">bootloader配置信息</param>
        /// <param name="transport">可靠传输后端（由 Application 层创建并注入）</param>
        /// <param name="log">日志记录回调</param>
        /// <param name="progress">进度更新回调</param>
        /// <param name="cts">异步取消令牌</param>
        /// <returns>表示操作结果的任务</returns>
        Task<BaseResponse> RunAsync(TConfig config, IBootloaderTransport transport, Action<string, LogLevel> log, Action<uint, double> progress, CancellationToken cts);
    }

    /// <summary>
    /// <para>
    /// 为引导程序上位机提供 CAN 通道抽象层。
    /// 实现类负责将 <c>ICanChannel</c> 的报文接收/发送
    /// 及波特率切换逻辑下沉到协议层，由 <c>Application.UseCasesServices.CanService</c> 和
    /// <c>Bootloader.SB2Protocol</c> 在都依赖该接口，
    /// 无需互相引用，从而约束了两者引用关系，易于扩展。
    /// </para>
    /// </summary>
    public interface IBootloaderTransport
    {
        /// <summary>
        /// 底层 CAN 通道号（0-based），用于日志与进度回调。
        /// </summary>
        uint ChannelIndex { get; }

        /// <summary>
        /// <para>
        /// 获取自上一次 <see cref="ResetFrameCount"/> 以来，
        /// 已向 <see cref="ProcessFrame"/> 提交且被计数的报文帧数量。
        /// </para>
        /// </summary>
        int ReceivedFrameCount { get; }

        /// <summary>
        /// <para>
        /// 上位机收到 CAN 帧后调用此方法。
        /// 仅在存在等待者或处于吸收模式时计数并处理当前报文。
        /// </para>
        /// </summary>
        /// <param name="frame">收到的 CAN 报文。</param>
        /// <returns><c>true</c> 表示该帧已被计数并处理；<c>false</c> 表示当前既无等待者也未处于吸收模式。</returns>
        bool ProcessFrame(CanFrame frame);

        /// <summary>
        /// <para>
        /// 进入吸收模式：之后收到的所有报文将总是被计入帧数，
        /// 报文内容可忽略，不会对 RunAsync 产生影响。
        /// </para>
        /// <para>
        /// 适用于高速烧录等需要并发发送大量数据的场景。
        /// </para>
        /// </summary>
        void BeginAbsorb();

        /// <summary>
        /// <para>
        /// 退出吸收模式。
        /// </para>
        /// </summary>
        void EndAbsorb();

        /// <summary>
        /// <para>
        /// 向通道发送一帧报文。
        /// 具体的控制帧（如切换引导程序、切换写入模式、结束、波特率切换命令等）
        /// 由上位机主程序构造并调用此方法发送，便于注入不同 CAN 设备进行实验。
        /// </para>
        /// </summary>
        Task<bool> SendAsync(CanFrame frame);

        /// <summary>
        /// <para>
        /// 异步等待指定条件的响应。
        /// 调用方注入提供一个谓词函数，超时或收到满足条件的帧立即返回。
        /// </para>
        /// </summary>
        /// <param name="predicate">判断报文是否为本次等待所期望的响应的谓词。</param>
        /// <param name="timeoutMs">超时时间（毫秒）。</param>
        /// <param name="cts">取消令牌，当取消信号触发时会立即退出。</param>
        /// <param name="onMatched">
        /// 可选回调。在收到并满足条件的响应时调用，同时将命中的那一帧作为唯一参数传出。
        /// 适用于"在收到响应的同时解析帧内容"的场景，避免同时订阅 全局 帧接收事件。
        /// 传入 <c>null</c> 表示不需要该回调。
        /// </param>
        /// <returns>一个在响应到达或超时时完成的任务，返回是否收到期望的响应。</returns>
        Task<bool> WaitResponseAsync(Func<CanFrame, bool> predicate, int timeoutMs, CancellationToken cts, Action<CanFrame>? onMatched = null);


        /// <summary>
        /// <para>
        /// 发送一帧报文并异步等待指定条件的响应。
        /// 调用方注入提供一个谓词函数，超时或收到满足条件的帧立即返回。
        /// </para>
        /// </summary>
        /// <param name="sendFrame">本次发送的 CAN 报文。</param>
        /// <param name="predicate">判断报文是否为本次等待所期望的响应的谓词。</param>
        /// <param name="timeoutMs">超时时间（毫秒）。</param>
        /// <param name="cts">取消令牌，当取消信号触发时会立即退出。</param>
        /// <param name="onMatched">
        /// 可选回调。在收到并满足条件的响应时调用，同时将命中的那一帧作为唯一参数传出。
        /// 适用于"在收到响应的同时解析帧内容"的场景，避免同时订阅 全局 帧接收事件。
        /// 传入 <c>null</c> 表示不需要该回调。
        /// </param>
        /// <returns>一个任务，返回发送是否成功以及是否收到期望的响应。</returns>
        Task<(bool SendSucceeded, bool WaitSucceeded)> SendAndWaitAsync(CanFrame sendFrame, Func<CanFrame, bool> predicate, int timeoutMs, CancellationToken cts, Action<CanFrame>? onMatched = null);

        /// <summary>
        /// 切换 CAN 波特率。
        /// <para>
        /// 切换的波特率由 <paramref name="baudRate"/> 参数决定：工具层在高速烧录前传入
        /// <paramref name="baudRate"/> 配置，在恢复应用前传入应用层波特率配置，两者由调用方提供。
        /// </para>
        /// </summary>
        /// <param name="baudRate">目标波特率配置。</param>
        /// <param name="cts">异步取消令牌。</param>
        Task<bool> UpdateBaudRateAsync(CanBaudRate baudRate, CancellationToken cts);

        /// <summary>
        /// 重置当前总线波特率到 <paramref name="baudRate"/>。
        /// </summary>
        /// <param name="baudRate">激活后应用的波特率。</param>
        void SetCurrentBaudRate(CanBaudRate baudRate);

        /// <summary>
        /// <para>
        /// 重置帧计数（设为 0）。
        /// </para>
        /// <para>
        /// 通常在开始一次新的收包流程前调用，与 <see cref="ReceivedFrameCount"/> 配套使用。
        /// </para>
        /// </summary>
        void ResetFrameCount();

        /// <summary>
        /// <para>
        /// 清空缓冲区：终止吸收模式并取消当前等待的匹配条件。
        /// </para>
        /// </summary>
        void ClearBuffer();
    }
}
