namespace GALREVAN.SLibrary.Business.Types;

/// <summary>
/// A stored line item of an order form, by its id and item, for telling which are no longer sent.
/// </summary>
public class LineItemCheckExist
{
    public Guid LineItemId { get; set; }
    public string ItemId { get; set; } = string.Empty;
}
