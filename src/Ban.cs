namespace Pvtdl;

/// <summary>
/// Ban – thông tin phiên bản phần mềm.
/// </summary>
internal static class Ban
{
    /// <summary>
    /// Constants are inlined wherever used, so edits take effect only after recompiling callers.
    /// </summary>
    public const string Ten = "PVTDL – Vị trí địa lý đơn vị hành chính cấp xã";
    public const string PhienBan = "V1.02";
    public const string TacGia = "Nguyễn Văn An";
    public const string DienThoai = "0900.00.00.00";
}
