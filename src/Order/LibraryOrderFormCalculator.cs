/*
 * Recalculates an order group made of one borrow form plus optional return, cancel-return or
 * extension forms. With only the borrow form, each borrow line item takes the group's status and
 * custom term end date. With more forms, the item states of the highest-numbered non-borrow form
 * are copied onto matching borrow items, and the group status is derived from them. Only that
 * second path reaches the base calculator.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.Order
{
    /// <summary>
    /// Values compared against each form's Type.
    /// </summary>
    public abstract class LibraryOrderFormTypeConstants
    {
        public const string Borrow = "borrow";
        public const string Return = "return";
        public const string CancelReturn = "cancel-return";
        public const string BorrowExtend = "borrow-extend";
    }

    public class LibraryOrderFormCalculator : DefaultOrderFormCalculator, IOrderFormCalculator
    {
        public LibraryOrderFormCalculator(ILineItemCalculator lineItemCalculator, ITaxCalculator taxCalculator)
            : base(lineItemCalculator, taxCalculator) { }

        public override async Task RecalculateOrderForm(IOrderGroup orderGroup, IEnumerable<IOrderForm> orderForms)
        {
            // Materialized once because the forms are searched several times and then passed to
            // the base.
            var orderFormsList = orderForms.ToList();
            var borrowOrderForm = orderFormsList.FirstOrDefault(x => x.Type == LibraryOrderFormTypeConstants.Borrow);

            if (borrowOrderForm == null)
            {
                return;
            }

            // A null LineItems collection is treated as empty.
            var borrowLineItemsList = borrowOrderForm.LineItems?.ToList() ?? new List<ILineItem>();

            if (orderFormsList.Count == 1)
            {
                foreach (var lineItem in borrowLineItemsList)
                {
                    lineItem.OrderStatusObj = orderGroup.StatusEnumObj;
                    lineItem.MetadataContentObjs ??= new List<MetadataValue>();
                    // A missing end date is stored as an empty string.
                    lineItem.MetadataContentObjs.SetMetadataValue("customTermEndDate", orderGroup.CustomTermEndDate?.ToString("yyyy-MM-dd") ?? string.Empty);
                }

                // Returns without running the base recalculation.
                return;
            }
            else
            {
                // Names must parse as integers or this throws; names "1" and "3" pick form "3".
                var lastReturnForm = orderFormsList
                    .Where(x => x.Type != LibraryOrderFormTypeConstants.Borrow)
                    .MaxBy(x => int.Parse(x.Name));

                if (lastReturnForm == null)
                {
                    return;
                }

                foreach (var lineItem in lastReturnForm.LineItems.ToList())
                {
                    // Completed items on an extension form are skipped, so the matching borrow
                    // item keeps its state.
                    if (lastReturnForm.Type != LibraryOrderFormTypeConstants.BorrowExtend ||
                        lineItem.OrderStatusObj != LibraryLineItemStatusEnum.Completed.ToOrderStatusEnum())
                    {
                        // Only the first borrow item with the same ItemId is updated.
                        var borrowLineItem = borrowLineItemsList.FirstOrDefault(x => x.ItemId == lineItem.ItemId);
                        if (borrowLineItem != null)
                        {
                            borrowLineItem.OrderStatusObj = lineItem.OrderStatusObj;
                            // Assigns the same list reference, so both items share one metadata
                            // list.
                            borrowLineItem.MetadataContentObjs = lineItem.MetadataContentObjs;
                        }
                    }
                }

                // True when any borrow item is InProgress or InProgressOutOfDate, giving
                // PartiallyShipped; otherwise the group becomes Completed.
                var isCompleted = borrowLineItemsList.Any(x => x.OrderStatusObj == LibraryLineItemStatusEnum.InProgress.ToOrderStatusEnum() ||
                    x.OrderStatusObj == LibraryLineItemStatusEnum.InProgressOutOfDate.ToOrderStatusEnum());
                orderGroup.StatusEnumObj = isCompleted
                    ? LibraryOrderStatusEnum.PartiallyShipped.ToOrderStatusEnum()
                    : LibraryOrderStatusEnum.Completed.ToOrderStatusEnum();
            }

            await base.RecalculateOrderForm(orderGroup, orderFormsList);
        }
    }
}
