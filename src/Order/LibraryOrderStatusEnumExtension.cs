/*
 * Maps the library's order status and line-item status enums onto the order service's
 * OrderStatusEnum, with InProgress as the fallback for any value that has no explicit case.
 */
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.SLibrary.Business.Order;

public static class LibraryOrderStatusEnumExtension
{
    /// <summary>
    /// Chuyển đổi enum của thư viện sang enum order-service ở tầng order
    /// </summary>
    public static OrderStatusEnum ToOrderStatusEnum(this LibraryOrderStatusEnum enumValue)
    {
        switch (enumValue)
        {
            case LibraryOrderStatusEnum.OnHold:
                return OrderStatusEnum.OnHold;
            case LibraryOrderStatusEnum.Completed:
                return OrderStatusEnum.Completed;
            case LibraryOrderStatusEnum.Cancelled:
                return OrderStatusEnum.Cancelled;
            case LibraryOrderStatusEnum.InProgress:
                return OrderStatusEnum.InProgress;
            case LibraryOrderStatusEnum.PartiallyShipped:
                return OrderStatusEnum.PartiallyShipped;
            // Any library order status not listed above, NotStarted-style values included, becomes
            // InProgress.
            default:
                return OrderStatusEnum.InProgress;
        }
    }

    public static OrderStatusEnum ToOrderStatusEnum(this LibraryLineItemStatusEnum enumValue)
    {
        switch (enumValue)
        {
            case LibraryLineItemStatusEnum.OutOfDate:
                return OrderStatusEnum.OutOfDate;
            case LibraryLineItemStatusEnum.InProgress:
                return OrderStatusEnum.InProgress;
            case LibraryLineItemStatusEnum.Completed:
                return OrderStatusEnum.Completed;
            case LibraryLineItemStatusEnum.InProgressOutOfDate:
                return OrderStatusEnum.InProgressOutOfDate;
            case LibraryLineItemStatusEnum.PartiallyCompleted:
                // This is the one case whose target name differs from its source:
                // PartiallyCompleted becomes PartiallyShipped.
                return OrderStatusEnum.PartiallyShipped;
            // Unlisted line-item statuses also fall back to InProgress.
            default:
                return OrderStatusEnum.InProgress;
        }
    }
}
