using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Provides a method to calculate the complete view of the order
    /// </summary>
    public class LibraryOrderCalculator : DefaultOrderCalculator, IOrderCalculator
    {
        private readonly IOrderFormCalculator _orderFormCalculator;
        private readonly IOrderStatusCalculator _orderStatusCalculator;

        public LibraryOrderCalculator(IOrderFormCalculator orderFormCalculator,
            IOrderStatusCalculator orderStatusCalculator) 
            : base(orderFormCalculator, orderStatusCalculator)
        {
            // The calculators are kept here as well as passed to the base, because this override
            // calls them directly.
            _orderFormCalculator = orderFormCalculator;
            _orderStatusCalculator = orderStatusCalculator;
        }

        /// <summary>
        /// Calculate subtotal, discount and order level subtotal.
        ///     Calculate tax and order level tax.
        ///     Calculate shipping and order level shipping total.
        ///     Calculate total amount of all line items, billingtItems (shipping, tax, discount) and payments (order_level totals)
        ///     and set to the Total property of orderGroup.
        ///     Calculate refunded amount and set to the RefundedAmount property of orderGroup.
        ///     Calculate capturing amount and set to the capturingAmount property of orderGroup.
        ///     Calculate order level total and set to the OrderLevelTotal property of orderGroup.
        ///     Calculate balance due amount and set to the BalanceDue property of orderGroup.
        ///     Determine status at the lineItem level, and shipment, orderForm/shipping level.
        ///     Determine status summary at the orderGroup level.
        /// </summary>
        /// <param name="orderGroups"></param>
        public override async Task RecalculateOrder(IEnumerable<IOrderGroup> orderGroups)
        {
            // Orders are processed one at a time and awaited in sequence; an empty sequence leaves
            // nothing changed.
            foreach (var orderGroup in orderGroups)
            {
                // Forms are recalculated before status, so the status step sees updated form
                // figures; reversing the two calls would base status on stale values.
                await _orderFormCalculator.RecalculateOrderForm(orderGroup, orderGroup.OrderForms);
                await _orderStatusCalculator.CalculateOrderStatus(orderGroup);

                // The sum runs only after the forms are recalculated, so it picks up each form's
                // fresh Total; an order with no forms gets zero.
                orderGroup.OrderFormsTotal = orderGroup.OrderForms.Sum(x => x.Total);
            }
        }
    }
}
