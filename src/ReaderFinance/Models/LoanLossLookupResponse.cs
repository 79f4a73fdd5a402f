namespace GALREVAN.SLibrary.Business.ReaderFinance.Models;

/// <summary>
/// Lookup data for charging a reader for a lost copy, with suggested compensation figures.
/// </summary>
public sealed class LoanLossLookupResponse
{
    public Guid    CopyId                    { get; set; }
    public string  CopyCode                  { get; set; } = string.Empty;
    public string  BookTitle                 { get; set; } = string.Empty;
    public decimal BookOriginalPrice         { get; set; }

    // Co the null neu khong tim thay giao dich dang MUON cho ban sao nay
    public Guid?    LoanTransactionId { get; set; }
    public DateTime? LoanDate         { get; set; }
    public DateTime? DueDate          { get; set; }

    public Guid   LibraryId    { get; set; }
    public string LibraryName  { get; set; } = string.Empty;
    public Guid   WarehouseId  { get; set; }
    public string WarehouseName { get; set; } = string.Empty;

    /// <summary>Muc nhan to goi y (mac dinh 1.0)</summary>
    public decimal SuggestedMultiplier { get; set; } = 1.0m;

    /// <summary>Phi xu ly goi y (mac dinh 10,000)</summary>
    public decimal SuggestedProcessingFee { get; set; } = 10_000m;

    /// <summary>Tong so tien boi thuong goi y</summary>
    public decimal TotalSuggestedCompensation { get; set; }
}
