// Stand-in for the GALREVAN OrderService platform module (not the real one): line, tax, form, status and order totals.
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.OrderService.Business
{
    public interface ILineItemCalculator
    {
        Task RecalculateLineItem(ILineItem lineItem);
    }

    public interface ITaxCalculator
    {
        /// <summary>The tax of a form: the sum of its lines' sales tax.</summary>
        Task<decimal> GetTaxTotal(IOrderForm orderForm);
    }

    public interface IOrderFormCalculator
    {
        Task RecalculateOrderForm(IOrderGroup orderGroup, IEnumerable<IOrderForm> orderForms);
    }

    public interface IOrderStatusCalculator
    {
        Task CalculateOrderStatus(IOrderGroup orderGroup);
    }

    public interface IOrderCalculator
    {
        Task RecalculateOrder(IEnumerable<IOrderGroup> orderGroups);
    }

    /// <summary>A line's extended price: quantity × placed price less the line's and the order's discounts.</summary>
    public class DefaultLineItemCalculator : ILineItemCalculator
    {
        public DefaultLineItemCalculator()
        {
        }

        public virtual Task RecalculateLineItem(ILineItem lineItem)
        {
            lineItem.ExtendPrice = lineItem.Quantity * lineItem.PlacedPrice - lineItem.LineItemDiscountAmount - lineItem.OrderLevelDiscountAmount;
            return Task.CompletedTask;
        }
    }

    public class DefaultTaxCalculator : ITaxCalculator
    {
        public Task<decimal> GetTaxTotal(IOrderForm orderForm) =>
            Task.FromResult((decimal)orderForm.LineItems.Sum(x => x.SaleTax));
    }

    /// <summary>
    /// Each form: its lines recalculated, SubTotal the sum of their extended prices, TaxTotal from
    /// the tax calculator, Total = SubTotal + TaxTotal + ShippingTotal + HandlingTotal − DiscountAmount.
    /// </summary>
    public class DefaultOrderFormCalculator : IOrderFormCalculator
    {
        private readonly ILineItemCalculator _lineItemCalculator;
        private readonly ITaxCalculator _taxCalculator;

        public DefaultOrderFormCalculator(ILineItemCalculator lineItemCalculator, ITaxCalculator taxCalculator)
        {
            _lineItemCalculator = lineItemCalculator;
            _taxCalculator = taxCalculator;
        }

        public virtual async Task RecalculateOrderForm(IOrderGroup orderGroup, IEnumerable<IOrderForm> orderForms)
        {
            foreach (var form in orderForms)
            {
                foreach (var line in form.LineItems) await _lineItemCalculator.RecalculateLineItem(line);
                form.SubTotal = (decimal)form.LineItems.Sum(x => x.ExtendPrice);
                form.TaxTotal = await _taxCalculator.GetTaxTotal(form);
                form.Total = form.SubTotal + form.TaxTotal + form.ShippingTotal + form.HandlingTotal - form.DiscountAmount;
            }
        }
    }

    /// <summary>A group all of whose lines are Completed, or all Cancelled, takes that status; otherwise it keeps its own.</summary>
    public class DefaultOrderStatusCalculator : IOrderStatusCalculator
    {
        public Task CalculateOrderStatus(IOrderGroup orderGroup)
        {
            var statuses = orderGroup.OrderForms.SelectMany(x => x.LineItems).Select(x => x.OrderStatusObj).Distinct().ToList();
            if (statuses.Count == 1 && statuses[0] is OrderStatusEnum.Completed or OrderStatusEnum.Cancelled)
                orderGroup.StatusEnumObj = statuses[0];
            return Task.CompletedTask;
        }
    }

    /// <summary>Each group: its forms, then its status, then OrderFormsTotal as the sum of the forms' totals.</summary>
    public class DefaultOrderCalculator : IOrderCalculator
    {
        private readonly IOrderFormCalculator _orderFormCalculator;
        private readonly IOrderStatusCalculator _orderStatusCalculator;

        public DefaultOrderCalculator(IOrderFormCalculator orderFormCalculator, IOrderStatusCalculator orderStatusCalculator)
        {
            _orderFormCalculator = orderFormCalculator;
            _orderStatusCalculator = orderStatusCalculator;
        }

        public virtual async Task RecalculateOrder(IEnumerable<IOrderGroup> orderGroups)
        {
            foreach (var orderGroup in orderGroups)
            {
                await _orderFormCalculator.RecalculateOrderForm(orderGroup, orderGroup.OrderForms);
                await _orderStatusCalculator.CalculateOrderStatus(orderGroup);
                orderGroup.OrderFormsTotal = orderGroup.OrderForms.Sum(x => x.Total);
            }
        }
    }
}
