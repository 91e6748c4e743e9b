// Flashes a .bin or .s19 file into the simulated ECU in stubs/ and prints what happens.
using Stubs;
using SyneZo.Bootloader;
using SyneZo.Core.Models;

// The first argument picks both the config type and the protocol, so anything other than bin or
// s19 stops here.
if (args.Length < 2 || args[0] is not ("bin" or "s19"))
{
    Console.WriteLine("usage: Example bin FILE [NODE]");
    Console.WriteLine("       Example s19 FILE [--high-speed]");
    return 1;
}

// A node is read only in bin mode, and defaults to 1. A non-numeric third argument makes
// uint.Parse throw.
var node = args[0] == "bin" && args.Length > 2 ? uint.Parse(args[2]) : 1;
var channel = new SimulatedEcuChannel(node);
var engine = new BootloaderEngine(channel)
{
    LogEvent = (message, level) => Console.WriteLine($"[{level}] {message}"),
    ProgressEvent = (channelIndex, percent) => Console.WriteLine($"CAN_{channelIndex + 1} 进度: {percent:F1}%"),
};
// Without this subscription the engine never sees device replies.
channel.FrameReceived += (_, frame) => engine.ProcessFrame(frame);

BaseResponse response = args[0] == "bin"
    ? await engine.RunAsync(new BinBootloaderConfig { FilePath = args[1], Node = node }, new BinProtocol())
    : await engine.RunAsync(new S19BootloaderConfig { FilePath = args[1], IsHighSpeed = args.Contains("--high-speed") }, new S19Protocol());

Console.WriteLine(response.Message);
Console.WriteLine(args[0] == "bin" ? $"设备内存: {channel.Memory.Length} 字节" : $"设备记录: {channel.Records.Count} 条");
return response.IsSuccess ? 0 : 1;
