// Stand-in for the GALREVAN OrderService platform module (not the real one): repositories of order groups, forms, lines, addresses and payments on OrderServiceDbContext.
using Dapper;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using Mapster;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GALREVAN.OrderService.Business
{
    public interface IOrderGroupRepository
    {
        Task<Pagination<BaseOrderEntity>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel);
        Task<BaseOrderEntity?> FindAsync(Guid applicationId, Guid orderId);

        /// <summary>The group row with its forms, lines, addresses and payments; OrderGroup is null when there is no such group.</summary>
        Task<OrderGroupDetailEntity> FindOrderGroupDetailAsync(Guid applicationId, Guid orderId);

        /// <summary>The id of the customer's group of that type (a cart, a wish list …), or null.</summary>
        Task<Guid?> FindCartIdByUserAsync(Guid applicationId, string type, string customerId);

        /// <summary>Inserts or updates the group row (by Id) and gives back what was stored.</summary>
        Task<BaseOrderEntity> SaveAsync(Guid applicationId, BaseOrderEntity order, Guid actorId);

        /// <summary>Deletes the group with its forms, lines, addresses and payments.</summary>
        Task DeleteAsync(Guid applicationId, Guid orderId, Guid actorId);
    }

    public interface IOrderFormRepository
    {
        Task<List<BaseOrderFormEntity>> GetByOrderAsync(Guid applicationId, Guid orderId);
        Task<List<BaseOrderFormEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderFormEntity> orderForms, Guid actorId);
    }

    public interface IOrderLineItemRepository
    {
        Task<Pagination<BaseOrderLineItemEntity>> GetAllAsync(Guid applicationId, OrderLineItemQueryModel queryModel);
        Task<List<BaseOrderLineItemEntity>> GetByOrderAsync(Guid applicationId, Guid orderId);
        Task<List<BaseOrderLineItemEntity>> GetByOrderFormAsync(Guid applicationId, Guid orderFormId);
        Task<BaseOrderLineItemEntity?> GetByOrderAndOrderFormAsync(Guid applicationId, Guid orderId, Guid orderFormId, Guid lineItemId);
        Task<IEnumerable<BaseOrderLineItemEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderLineItemEntity> lineItems, Guid actorId);
        Task DeleteAsync(Guid applicationId, List<Guid> lineItemIds, Guid actorId);
    }

    public interface IOrderAddressRepository
    {
        Task<List<BaseOrderAddressEntity>> GetByOrderAsync(Guid applicationId, Guid orderId);
        Task<List<BaseOrderAddressEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderAddressEntity> addresses, Guid actorId);
        Task DeleteAsync(Guid applicationId, List<Guid> orderAddressIds, Guid actorId);
    }

    public interface IOrderPaymentRepository
    {
        Task<List<BaseOrderPaymentEntity>> GetByOrderAsync(Guid applicationId, Guid orderId);
        Task<List<BaseOrderPaymentEntity>> GetByOrderFormAsync(Guid applicationId, Guid orderFormId);
        Task<List<BaseOrderPaymentEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderPaymentEntity> payments, Guid actorId);
        Task DeleteAsync(Guid applicationId, List<Guid> paymentIds, Guid actorId);
    }

    /// <summary>Upserts of order rows, shared by the repositories.</summary>
    internal static class OrderRows
    {
        /// <summary>
        /// Stores a plain copy of each row (inserted, or the stored row updated; the stored
        /// creation stamps are kept), saves, and gives back the stored rows, no longer tracked.
        /// </summary>
        public static async Task<List<T>> UpsertAsync<T>(OrderServiceDbContext db, IEnumerable<T> rows, Func<T, Guid> key,
            Guid applicationId, Action<T, Guid> setApplication, Guid actorId) where T : OrderAuditEntity
        {
            var saved = new List<T>();
            foreach (var row in rows)
            {
                var copy = row.Adapt<T>();
                setApplication(copy, applicationId);
                var stored = await db.Set<T>().FindAsync(key(copy));
                if (stored == null)
                {
                    copy.CreateTracking(actorId);
                    db.Set<T>().Add(copy);
                    saved.Add(copy);
                }
                else
                {
                    copy.CreatedByUserId = stored.CreatedByUserId;
                    copy.CreatedOnDate = stored.CreatedOnDate;
                    copy.UpdateTracking(actorId);
                    db.Entry(stored).CurrentValues.SetValues(copy);
                    saved.Add(stored);
                }
            }
            await db.SaveChangesAsync();
            foreach (var row in saved) db.Entry(row).State = EntityState.Detached;
            return saved;
        }

        /// <summary>Whether the row's metadata fields meet the queries (none given: yes).</summary>
        public static bool MatchesMetadata(IEnumerable<MetadataValue>? fields, List<MetadataFilterQuery>? queries) =>
            queries == null || queries.Count == 0 || MetadataFilterEvaluator.Matches(fields, queries);

        public static Pagination<T> Page<T>(List<T> rows, PaginationRequest request)
        {
            var page = Math.Max(request.CurrentPage ?? 1, 1);
            var size = Math.Max(request.PageSize ?? 20, 1);
            return new Pagination<T>(rows.Skip((page - 1) * size).Take(size), rows.Count, page, size);
        }
    }

    public class OrderGroupRepository : IOrderGroupRepository
    {
        private readonly OrderServiceDbContext _db;

        public OrderGroupRepository(OrderServiceDbContext db) => _db = db;

        public virtual async Task<Pagination<BaseOrderEntity>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel)
        {
            var query = _db.BaseOrders.AsNoTracking().Where(x => x.ApplicationId == applicationId);
            if (!string.IsNullOrWhiteSpace(queryModel.Type))
            {
                var type = queryModel.Type.Trim().ToLower();
                query = query.Where(x => x.Type!.ToLower() == type);
            }
            if (!string.IsNullOrWhiteSpace(queryModel.CustomerId))
            {
                var customerId = queryModel.CustomerId.Trim().ToLower();
                query = query.Where(x => x.CustomerId!.ToLower() == customerId);
            }
            if (queryModel.ListId != null)
            {
                var ids = queryModel.ListId.ToList();
                query = query.Where(x => ids.Contains(x.Id));
            }
            if (queryModel.WorkflowStates is { Count: > 0 })
            {
                var states = queryModel.WorkflowStates.Select(x => x.Trim().ToLower()).ToList();
                query = query.Where(x => states.Contains(x.WorkflowState!.ToLower()));
            }
            // A text is found anywhere in the number, name, customer or description; its '*' and '?' are wildcards.
            var texts = (queryModel.ListTextSearch ?? new List<string>()).Append(queryModel.FullTextSearch)
                .Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => "%" + x!.Trim().ToLower().Replace('*', '%').Replace('?', '_') + "%").ToList();
            foreach (var text in texts)
            {
                query = query.Where(x => EF.Functions.Like(x.OrderNumber!.ToLower(), text) || EF.Functions.Like(x.Name!.ToLower(), text)
                    || EF.Functions.Like(x.CustomerName!.ToLower(), text) || EF.Functions.Like(x.Description!.ToLower(), text));
            }
            if (queryModel.OrderDateFrom.HasValue) query = query.Where(x => x.OrderDate >= queryModel.OrderDateFrom);
            if (queryModel.OrderDateTo.HasValue) query = query.Where(x => x.OrderDate <= queryModel.OrderDateTo);
            if (queryModel.CustomTermEndDateFrom.HasValue) query = query.Where(x => x.CustomTermEndDate >= queryModel.CustomTermEndDateFrom);
            if (queryModel.CustomTermEndDateTo.HasValue) query = query.Where(x => x.CustomTermEndDate <= queryModel.CustomTermEndDateTo);
            if (queryModel.CreateOnDateFrom.HasValue) query = query.Where(x => x.CreatedOnDate >= queryModel.CreateOnDateFrom);
            if (queryModel.CreateOnDateTo.HasValue) query = query.Where(x => x.CreatedOnDate <= queryModel.CreateOnDateTo);
            query = string.IsNullOrWhiteSpace(queryModel.Sort)
                ? query.OrderByDescending(x => x.CreatedOnDate).ThenBy(x => x.Id)
                : query.ApplySorting(queryModel.Sort);

            var rows = (await query.ToListAsync())
                .Where(x => OrderRows.MatchesMetadata((x.MetadataContentObjs ?? new()).Concat(x.MetadataObjs ?? new()), queryModel.MetaDataQueries))
                .ToList();
            return OrderRows.Page(rows, queryModel);
        }

        public virtual Task<BaseOrderEntity?> FindAsync(Guid applicationId, Guid orderId) =>
            _db.BaseOrders.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == orderId);

        public virtual async Task<OrderGroupDetailEntity> FindOrderGroupDetailAsync(Guid applicationId, Guid orderId)
        {
            var detail = new OrderGroupDetailEntity { OrderGroup = await FindAsync(applicationId, orderId) };
            if (detail.OrderGroup == null) return detail;
            detail.OrderForms = await _db.BaseOrderForms.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).OrderBy(x => x.CreatedOnDate).ToListAsync();
            detail.LineItems = await _db.BaseOrderLineItems.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).OrderBy(x => x.CreatedOnDate).ToListAsync();
            detail.Addresses = await _db.BaseOrderAddresses.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ToListAsync();
            detail.Payments = await _db.BaseOrderPayments.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ToListAsync();
            return detail;
        }

        public virtual async Task<Guid?> FindCartIdByUserAsync(Guid applicationId, string type, string customerId)
        {
            var lowerType = type.ToLower();
            var lowerCustomer = customerId.ToLower();
            var id = await _db.BaseOrders.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.Type!.ToLower() == lowerType && x.CustomerId!.ToLower() == lowerCustomer)
                .OrderBy(x => x.CreatedOnDate).Select(x => (Guid?)x.Id).FirstOrDefaultAsync();
            return id;
        }

        public virtual async Task<BaseOrderEntity> SaveAsync(Guid applicationId, BaseOrderEntity order, Guid actorId)
        {
            if (order.Id == Guid.Empty) order.Id = Guid.NewGuid();
            var saved = await OrderRows.UpsertAsync(_db, new[] { order }, x => x.Id, applicationId, (x, app) => x.ApplicationId = app, actorId);
            return saved[0];
        }

        public virtual async Task DeleteAsync(Guid applicationId, Guid orderId, Guid actorId)
        {
            await _db.BaseOrderLineItems.Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ExecuteDeleteAsync();
            await _db.BaseOrderPayments.Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ExecuteDeleteAsync();
            await _db.BaseOrderAddresses.Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ExecuteDeleteAsync();
            await _db.BaseOrderForms.Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ExecuteDeleteAsync();
            await _db.BaseOrders.Where(x => x.ApplicationId == applicationId && x.Id == orderId).ExecuteDeleteAsync();
        }
    }

    public class OrderFormRepository : IOrderFormRepository
    {
        private readonly OrderServiceDbContext _db;

        public OrderFormRepository(OrderServiceDbContext db) => _db = db;

        public virtual Task<List<BaseOrderFormEntity>> GetByOrderAsync(Guid applicationId, Guid orderId) =>
            _db.BaseOrderForms.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.OrderId == orderId)
                .OrderBy(x => x.CreatedOnDate).ToListAsync();

        public virtual Task<List<BaseOrderFormEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderFormEntity> orderForms, Guid actorId)
        {
            var forms = orderForms.ToList();
            foreach (var form in forms.Where(x => x.OrderFormId == Guid.Empty)) form.OrderFormId = Guid.NewGuid();
            return OrderRows.UpsertAsync(_db, forms, x => x.OrderFormId, applicationId, (x, app) => x.ApplicationId = app, actorId);
        }
    }

    /// <summary>
    /// Order lines. Reads go through EF Core; the delete is one parameterised SQL statement that
    /// runs as it is on SQL Server and SQLite. Saving or deleting lines drops the cached order
    /// groups they belong to.
    /// </summary>
    public class DapperOrderLineItemRepository : IOrderLineItemRepository
    {
        private readonly OrderServiceDbContext _db;
        private readonly ICacheService _cacheService;

        public DapperOrderLineItemRepository(OrderServiceDbContext dataContext, ICacheService cacheService)
        {
            _db = dataContext;
            _cacheService = cacheService;
        }

        public virtual async Task<Pagination<BaseOrderLineItemEntity>> GetAllAsync(Guid applicationId, OrderLineItemQueryModel queryModel)
        {
            var query = _db.BaseOrderLineItems.AsNoTracking().Where(x => x.ApplicationId == applicationId);
            if (queryModel.OrderId.HasValue) query = query.Where(x => x.OrderId == queryModel.OrderId.Value);
            if (queryModel.OrderFormId.HasValue) query = query.Where(x => x.OrderFormId == queryModel.OrderFormId.Value);
            if (queryModel.OrigLineItemId.HasValue) query = query.Where(x => x.OrigLineItemId == queryModel.OrigLineItemId.Value);
            if (queryModel.ListItemId != null)
            {
                var itemIds = queryModel.ListItemId.Where(x => x != null).Select(x => x.Trim().ToLower()).ToList();
                query = query.Where(x => itemIds.Contains(x.ItemId!.ToLower()));
            }
            if (queryModel.ListOrderStatusObj != null)
            {
                var statuses = queryModel.ListOrderStatusObj.Select(x => (int)x).ToList();
                query = query.Where(x => statuses.Contains(x.Status));
            }
            query = string.IsNullOrWhiteSpace(queryModel.Sort)
                ? query.OrderBy(x => x.CreatedOnDate).ThenBy(x => x.LineItemId)
                : query.ApplySorting(queryModel.Sort);

            var rows = (await query.ToListAsync())
                .Where(x => OrderRows.MatchesMetadata(x.MetadataContentObjs, queryModel.MetaDataQueries))
                .ToList();
            return OrderRows.Page(rows, queryModel);
        }

        public virtual Task<List<BaseOrderLineItemEntity>> GetByOrderAsync(Guid applicationId, Guid orderId) =>
            _db.BaseOrderLineItems.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.OrderId == orderId)
                .OrderBy(x => x.CreatedOnDate).ToListAsync();

        public virtual Task<List<BaseOrderLineItemEntity>> GetByOrderFormAsync(Guid applicationId, Guid orderFormId) =>
            _db.BaseOrderLineItems.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.OrderFormId == orderFormId)
                .OrderBy(x => x.CreatedOnDate).ToListAsync();

        public virtual Task<BaseOrderLineItemEntity?> GetByOrderAndOrderFormAsync(Guid applicationId, Guid orderId, Guid orderFormId, Guid lineItemId) =>
            _db.BaseOrderLineItems.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId
                && x.OrderId == orderId && x.OrderFormId == orderFormId && x.LineItemId == lineItemId);

        public virtual async Task<IEnumerable<BaseOrderLineItemEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderLineItemEntity> lineItems, Guid actorId)
        {
            var lines = lineItems.ToList();
            foreach (var line in lines.Where(x => x.LineItemId == Guid.Empty)) line.LineItemId = Guid.NewGuid();
            var saved = await OrderRows.UpsertAsync(_db, lines, x => x.LineItemId, applicationId, (x, app) => x.ApplicationId = app, actorId);
            await InvalidateOrdersAsync(applicationId, saved.Select(x => x.OrderId));
            return saved;
        }

        public virtual async Task DeleteAsync(Guid applicationId, List<Guid> lineItemIds, Guid actorId)
        {
            if (lineItemIds == null || lineItemIds.Count == 0) return;
            var orderIds = await _db.BaseOrderLineItems.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && lineItemIds.Contains(x.LineItemId))
                .Select(x => x.OrderId).Distinct().ToListAsync();
            var connection = _db.Database.GetDbConnection();
            if (connection.State != System.Data.ConnectionState.Open) await connection.OpenAsync();
            await connection.ExecuteAsync(
                "DELETE FROM BaseOrderLineItems WHERE ApplicationId = @applicationId AND LineItemId IN @lineItemIds",
                new { applicationId, lineItemIds }, _db.Database.CurrentTransaction?.GetDbTransaction());
            await InvalidateOrdersAsync(applicationId, orderIds);
        }

        private async Task InvalidateOrdersAsync(Guid applicationId, IEnumerable<Guid> orderIds)
        {
            foreach (var orderId in orderIds.Distinct())
                await _cacheService.Remove(OrderCacheHelper.BuildCacheKey(applicationId, orderId));
        }
    }

    public class OrderAddressRepository : IOrderAddressRepository
    {
        private readonly OrderServiceDbContext _db;

        public OrderAddressRepository(OrderServiceDbContext db) => _db = db;

        public virtual Task<List<BaseOrderAddressEntity>> GetByOrderAsync(Guid applicationId, Guid orderId) =>
            _db.BaseOrderAddresses.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ToListAsync();

        public virtual Task<List<BaseOrderAddressEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderAddressEntity> addresses, Guid actorId)
        {
            var rows = addresses.ToList();
            foreach (var row in rows.Where(x => x.OrderAddressId == Guid.Empty)) row.OrderAddressId = Guid.NewGuid();
            return OrderRows.UpsertAsync(_db, rows, x => x.OrderAddressId, applicationId, (x, app) => x.ApplicationId = app, actorId);
        }

        public virtual Task DeleteAsync(Guid applicationId, List<Guid> orderAddressIds, Guid actorId) =>
            _db.BaseOrderAddresses.Where(x => x.ApplicationId == applicationId && orderAddressIds.Contains(x.OrderAddressId)).ExecuteDeleteAsync();
    }

    public class OrderPaymentRepository : IOrderPaymentRepository
    {
        private readonly OrderServiceDbContext _db;

        public OrderPaymentRepository(OrderServiceDbContext db) => _db = db;

        public virtual Task<List<BaseOrderPaymentEntity>> GetByOrderAsync(Guid applicationId, Guid orderId) =>
            _db.BaseOrderPayments.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.OrderId == orderId).ToListAsync();

        public virtual Task<List<BaseOrderPaymentEntity>> GetByOrderFormAsync(Guid applicationId, Guid orderFormId) =>
            _db.BaseOrderPayments.AsNoTracking().Where(x => x.ApplicationId == applicationId && x.OrderFormId == orderFormId).ToListAsync();

        public virtual Task<List<BaseOrderPaymentEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderPaymentEntity> payments, Guid actorId)
        {
            var rows = payments.ToList();
            foreach (var row in rows.Where(x => x.PaymentId == Guid.Empty)) row.PaymentId = Guid.NewGuid();
            return OrderRows.UpsertAsync(_db, rows, x => x.PaymentId, applicationId, (x, app) => x.ApplicationId = app, actorId);
        }

        public virtual Task DeleteAsync(Guid applicationId, List<Guid> paymentIds, Guid actorId) =>
            _db.BaseOrderPayments.Where(x => x.ApplicationId == applicationId && paymentIds.Contains(x.PaymentId)).ExecuteDeleteAsync();
    }
}
