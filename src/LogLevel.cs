/*
 * Severity levels carried with each message to the protocol log callback.
 */
namespace SyneZo.Bootloader
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Success,
        Error,
        Fatal
    }
}
