namespace RenneVik.Enums
{
    /// <summary>
    /// 推送平台类型
    /// </summary>
    public enum PushPlatform
    {
        /// <summary>
        /// OPPO推送
        /// </summary>
        OppoPush
    }
}
