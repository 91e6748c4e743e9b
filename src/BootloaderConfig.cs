/*
 * Settings objects passed to the protocols: a shared base with the firmware path and overwrite
 * flag, a subclass for each protocol, and optional baud-rate switch points.
 */
using CanLink.Core;

namespace SyneZo.Bootloader;

public abstract class BootloaderConfig
{
    public required string FilePath { get; set; }
    public bool IsOverwrite { get; set; }
}

public class BaudRateSwitchPoint
{
    public bool IsEnabled { get; set; }
    public CanBaudRate BaudRate { get; set; }
}

public class S19BootloaderConfig : BootloaderConfig
{
    public bool IsHighSpeed { get; set; }
    public bool IsBatchWrite { get; set; }
}

public class BinBootloaderConfig : BootloaderConfig
{
    public uint Node { get; set; }
    public CanFrame OverwriteMsg { get; set; }

    public bool IsSkipCheckRun { get; set; }

    public bool IsStopProgramCheck { get; set; }

    public bool IsRecoverSoftware { get; set; }

    /// <summary>
    /// Millisecond values: pause after the stop message, total time allowed for run-status polling,
    /// and pause before the run-mode command during recovery.
    /// </summary>
    public int StopProgramCheckDelay { get; set; } = 1000;

    public int RunVerifyTimeout { get; set; } = 5000;

    public int RecoverSoftwareDelay { get; set; } = 500;

    /// <summary>
    /// A null or disabled switch point leaves the baud rate unchanged at that step.
    /// </summary>
    public BaudRateSwitchPoint? CurrentAppBaudRate { get; set; }

    public BaudRateSwitchPoint? BootloaderBaudRate { get; set; }

    public BaudRateSwitchPoint? NewAppBaudRate { get; set; }
}
