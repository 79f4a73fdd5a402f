/*
 * Checks the overdue marker in two ways. The first finds the recurring job the host registers for
 * the application and runs that job directly; only a loan due yesterday is marked, and an overdue
 * loan still returns as ReturnedLate. The second calls IStatusChangeLineItemsService with a given
 * date while the current culture is vi-VN; a loan due well before the date is marked and one due
 * after it is not.
 */
using System.Globalization;
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.Business.StatusChangeSchedule;
using GALREVAN.SLibrary.Host;
using Hangfire;
using Hangfire.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SLibrary.Business.Tests.Orders;

/// <summary>The overdue marker (ORD14), scheduled by the host, on loans of its own host.</summary>
public class OverdueMarkerTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public OverdueMarkerTests(HostFixture host) => _host = host;

    [Fact]
    public async Task ScheduledMarkerFlagsLoansDueSinceYesterdayAndTheOverdueLoanCanStillBeReturned()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // The loans are due yesterday, three days ago and in three days, and only the first is
        // expected to be marked.
        await desk.LendAsync("ORD14-1", DateTime.Today.AddDays(-1), "ORD14-A");
        await desk.LendAsync("ORD14-2", DateTime.Today.AddDays(-3), "ORD14-B");
        await desk.LendAsync("ORD14-3", DateTime.Today.AddDays(3), "ORD14-C");
        // The host registers the recurring job under an id built from the application id.
        using (var connection = _host.Services.GetRequiredService<JobStorage>().GetConnection())
            Assert.Contains(connection.GetRecurringJobs(), j => j.Id == $"line-item-overdue-{desk.App}");

        using (var scope = _host.Scope())
            await ActivatorUtilities.CreateInstance<OverdueLineItemsJob>(scope.ServiceProvider).RunAsync(desk.App);

        Assert.Equal(OrdersDesk.Overdue, await StatusAsync("ORD14-A"));
        // The scheduled run does not touch a loan that is three days late.
        Assert.Equal(OrdersDesk.OnLoan, await StatusAsync("ORD14-B"));
        Assert.Equal(OrdersDesk.OnLoan, await StatusAsync("ORD14-C"));
        var returned = await desk.CommandAsync("return", null, "ORD14-A");
        Assert.Equal(OrdersDesk.ReturnedLate, (int)returned.Single()["Status"]!);
    }

    [Fact]
    public async Task UnboundedRunFlagsEveryLoanDueByTheDateWhateverTheCultureTheLoanWasMadeIn()
    {
        var culture = CultureInfo.CurrentCulture;
        // vi-VN writes dates day first, so any date turned into text while saving differs from the
        // invariant form, and the finally block restores the culture for the other tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("vi-VN");
        try
        {
            using var scope = _host.Scope();
            var orders = scope.ServiceProvider.GetRequiredService<IOrderService>();
            var actor = new RequestUser { UserId = Guid.NewGuid(), UserName = "ord14" };
            foreach (var (item, due) in new[] { ("ORD14-D", new DateTime(2020, 3, 5)), ("ORD14-E", new DateTime(2020, 4, 2)) })
            {
                var form = new OrderForm { Type = "borrow", Name = "borrow", LineItemEntities = { new OrderLineItem { ItemId = item, Quantity = 1 } } };
                // The loans are saved through IOrderService directly in the test's scope, not
                // through HTTP.
                await orders.SaveAsync(_host.ApplicationId, new OrderGroup { Type = "borrow", OrderNumber = item, Status = OrdersDesk.OnLoan, CustomTermEndDate = due, OrderFormEntities = { form } }, true, actor);
            }

            // With the date 2020-04-01 and the last argument false, D (due 2020-03-05) is marked,
            // even though it is weeks late. E (due 2020-04-02, after the date) is not.
            var marked = await scope.ServiceProvider.GetRequiredService<IStatusChangeLineItemsService>()
                .PatchUpdateStatusLineItemAsync(_host.ApplicationId, new DateTime(2020, 4, 1), actor.UserId, false);

            Assert.Equal("ORD14-D", Assert.Single(marked)!.ItemId);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    private async Task<int> StatusAsync(string itemId)
    {
        using var scope = _host.Scope();
        var lines = await scope.ServiceProvider.GetRequiredService<IOrderLineItemRepository>()
            .GetAllAsync(_host.ApplicationId, new OrderLineItemQueryModel { ListItemId = new() { itemId }, PageSize = 10 });
        // Single holds because each test's item ids appear on one line only.
        return lines.Content.Single().Status;
    }
}
