namespace SyneZo.Bootloader
{
    /// <summary>
    /// Members follow update order; reordering changes their implicit values 0–2.
    /// </summary>
    public enum BaudRateSwitchStage
    {
        /// <summary>
        /// 在覆写前，可以用于匹配波特率
        /// </summary>
        BeforeOverwrite,

        /// <summary>
        /// 在写入前，可以用于匹配波特率
        /// </summary>
        BeforeWrite,

        /// <summary>
        /// 在写入后，可以用于匹配波特率
        /// </summary>
        AfterWrite,
    }
}
