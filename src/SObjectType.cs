namespace Torvoza.Fgs.DAL
{
    /// <summary>
    /// 单据类型（配货通知的 Type）
    /// </summary>
    public enum SObjectType
    {
        // Types start at 1, so the 0 of a missing delivery advice names no type.
        Sorting = 1,
        ApplyOut,
        PuRenotice
    }
}
