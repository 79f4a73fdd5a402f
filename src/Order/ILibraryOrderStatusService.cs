using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.SLibrary.Business.Order
{
    public interface ILibraryOrderStatusService
    {
        /// <summary>
        /// The count and list calls filter the given line-item ids by any of the listed statuses.
        /// </summary>
        Task<int> CountLineItemStatus(Guid applicationId, IEnumerable<string> itemIds, IEnumerable<OrderStatusEnum> statuses);
        Task<IEnumerable<Guid>> GetLineItemStatus(Guid applicationId, IEnumerable<string> itemIds, IEnumerable<OrderStatusEnum> statuses); // id của lineItem
        Task<IEnumerable<Guid>> LibraryOrderCheckStatus(Guid applicationId, List<string> itemIds); // kiểm tra lineItem có thỏa đk để create variant, trả về id của lineItem thỏa đk
    }

    /// <summary>
    /// Numeric values are written in a fixed form and may be stored, so keep each number as it
    /// stands.
    /// </summary>
    public enum LibraryOrderStatusEnum
    {
        OnHold = 1,
        Completed = 8,
        Cancelled = 16,
        InProgress = 3,

        PartiallyShipped = 2,
        InProgressOutOfDate = 5,

        AwaitingExchange = 32,
    }

    /// <summary>
    /// These numbers line up with some values of LibraryOrderStatusEnum, so change both together.
    /// </summary>
    public enum LibraryLineItemStatusEnum
    {
        Completed = 8,
        OutOfDate = 27,
        InProgress = 3,
        InProgressOutOfDate = 5,
        PartiallyCompleted = 2
    }
}
