/*
 * Answers status questions about stored order line items with raw SQL, run through Dapper on the
 * Entity Framework context's connection. Both query methods open the connection if needed and
 * filter by application, item ids and a set of statuses. Each closes the connection in a finally
 * block. LibraryOrderCheckStatus fixes the status set to OnHold, InProgress and
 * InProgressOutOfDate and returns the matching item ids.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SLibrary.Business.Types;

namespace GALREVAN.SLibrary.Business.Order;

public class LibraryOrderStatusService(
    OrderServiceDbContext dataContext)
    : ILibraryOrderStatusService
{
    /// <summary>
    /// Counts matching line-item rows, so an item that appears on several matching lines is counted
    /// once per line.
    /// </summary>
    public async Task<int> CountLineItemStatus(Guid applicationId, IEnumerable<string> itemIds,
        IEnumerable<OrderStatusEnum> statuses)
    {
        var connection = dataContext.Database.GetDbConnection();
        try
        {
            connection.OpenConnectionIfNeeded();

            // Dapper expands the IN lists into one parameter per element. Rows are limited to
            // the given applicationId. Statuses are passed as ints, matching the
            // stored column.
            var query = @"
                SELECT COUNT(*)
                FROM BaseOrderLineItems
                WHERE ApplicationId = @applicationId
                AND ItemId IN @itemIds
                AND [Status] IN @statuses";

            var param = new
            {
                applicationId,
                itemIds,
                statuses = statuses.Select(status => (int)status).ToArray()
            };

            return await connection.ExecuteScalarAsync<int>(query, param);
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Returns one ItemId per matching row, read as a Guid, with no DISTINCT, so the same item id
    /// can appear more than once.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetLineItemStatus(Guid applicationId, IEnumerable<string> itemIds,
        IEnumerable<OrderStatusEnum> statuses)
    {
        var connection = dataContext.Database.GetDbConnection();
        try
        {
            connection.OpenConnectionIfNeeded();

            var query = @"
                    SELECT ItemId
                    FROM BaseOrderLineItems
                    WHERE ApplicationId = @applicationId
                    AND ItemId IN @itemIds
                    AND [Status] IN @statuses";

            var param = new
            {
                applicationId,
                itemIds,
                statuses = statuses.Select(status => (int)status).ToArray()
            };

            // Dapper buffers QueryAsync results by default, so the rows are read before the
            // finally block closes the connection.
            return await connection.QueryAsync<Guid>(query, param);
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// Returns the ids of the given items that have at least one line item still in one of these
    /// three open statuses.
    /// </summary>
    public async Task<IEnumerable<Guid>> LibraryOrderCheckStatus(Guid applicationId, List<string> itemIds)
    {
        //bắt giới hạn trạng thái order
        var statusArr = new List<OrderStatusEnum>()
        {
            OrderStatusEnum.OnHold,
            OrderStatusEnum.InProgress,
            OrderStatusEnum.InProgressOutOfDate
        };

        return await GetLineItemStatus(applicationId, itemIds, statusArr);
    }
}
