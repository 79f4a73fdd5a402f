/*
 * Pairs an issue ordinal with whether the caller chose to skip it.
 */
namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

public sealed class SerialPredictionSelectionModel
{
    public int IssueOrdinal { get; set; }

    public bool IsSkipped { get; set; }
}
