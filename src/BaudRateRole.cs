namespace SyneZo.Bootloader
{
    /// <summary>
    /// CAN 波特率角色。
    /// </summary>
    public enum BaudRateRole
    {
        /// <summary>
        /// Values are numbered explicitly, so reordering the members does not change them.
        /// </summary>
        CurrentApp = 0,
        Bootloader = 1,
        NewApp = 2,
    }
}
