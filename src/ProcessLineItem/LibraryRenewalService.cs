/*
 * Reads and renews library loans that are stored as order line items. GetInfoAsync and RenewAsync
 * both check the circulation policy and the loan, then call BuildInfoAsync, which assembles the
 * due date, renewal count, order number and reader details from columns, metadata JSON and
 * fallback SQL queries. RenewAsync locks the order and loan rows in a transaction. It then adds a
 * "borrow-extend" form and a copy line pointing back at the loan, moves the due date forward in
 * the loan and order, and commits. Only after the commit does it clear the order's cache entry and
 * run the interceptors, and any failure there is logged, not thrown.
 */
using Newtonsoft.Json.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SLibrary.Entities;
using System.Data.Common;

namespace GALREVAN.SLibrary.Business.ProcessLineItem
{
    /// <summary>
    /// All data access goes through the two injected contexts; the raw commands in BuildInfoAsync
    /// reuse the order context's own connection, the same context that RenewAsync opens its
    /// transaction on.
    /// </summary>
    public sealed class LibraryRenewalService
    {
        private readonly OrderServiceDbContext _orderDb;
        private readonly GALREVAN.SLibrary.DB.SLibraryDbContext _libraryDb;
        private readonly ICacheService _cache;
        /// <summary>
        /// Both interceptor sets are run by RenewAsync only after a successful commit, each set in
        /// ascending Order.
        /// </summary>
        private readonly IEnumerable<IOrderGroupBeforeSaveInterceptor> _beforeInterceptors;
        private readonly IEnumerable<IOrderGroupAfterSavedInterceptor> _afterInterceptors;
        private readonly ILogger<LibraryRenewalService> _logger;
        public LibraryRenewalService(
            OrderServiceDbContext orderDb,
            GALREVAN.SLibrary.DB.SLibraryDbContext libraryDb,
            ICacheService cache,
            IEnumerable<IOrderGroupBeforeSaveInterceptor> beforeInterceptors,
            IEnumerable<IOrderGroupAfterSavedInterceptor> afterInterceptors,
            ILogger<LibraryRenewalService> logger)
        {
            _orderDb = orderDb; _libraryDb = libraryDb; _cache = cache; _beforeInterceptors = beforeInterceptors;
            _afterInterceptors = afterInterceptors; _logger = logger;
        }

        /// <summary>
        /// A read-only lookup in which nothing is tracked or saved. The policy is fetched first, so
        /// an inactive or unknown policy fails before the loan is looked up. Only an original loan
        /// line (OrigLineItemId is Guid.Empty) in Loan or Overdue status is accepted, so renewal
        /// copy lines are rejected.
        /// </summary>
        public async Task<RenewalInfoModel> GetInfoAsync(Guid appId, Guid lineItemId, Guid circulationPolicyId)
        {
            var policy = await GetPolicyAsync(appId, circulationPolicyId);
            var loan = await _orderDb.BaseOrderLineItems.AsNoTracking().SingleOrDefaultAsync(x => x.ApplicationId == appId && x.LineItemId == lineItemId && x.OrigLineItemId == Guid.Empty);
            if (loan is null || !IsActiveLoan(loan)) throw new ArgumentException("LoanNotFoundOrNotActive");
            PopulateMetadataContentObjs(loan);
            var order = await _orderDb.BaseOrders.AsNoTracking().SingleOrDefaultAsync(x => x.ApplicationId == appId && x.Id == loan.OrderId);
            // A missing order gives a null Type through ?., so it fails the same check as an order
            // that is not a borrow order.
            if (order?.Type != "borrow") throw new ArgumentException("BorrowOrderNotFound");
            PopulateMetadataContentObjs(order);
            return await BuildInfoAsync(appId, loan, order, policy.Name, policy.MaxRenewalCount);
        }

        /// <summary>
        /// Any exception thrown inside the try leaves the transaction uncommitted; finally disposes
        /// it and the exception propagates, so the notifications after the finally are reached only
        /// when the commit succeeded.
        /// </summary>
        public async Task<RenewalInfoModel> RenewAsync(CommandLineItemModel request, Guid appId, RequestUser actor)
        {
            ValidateRequest(request);
            var policy = await GetPolicyAsync(appId, request.CirculationPolicyId!.Value);
            // ValidateRequest already required exactly one id in each list, so Single finds
            // exactly one element here.
            var lineItemId = request.LineItemIds!.Single();
            // The requested id is trimmed here and the stored one is trimmed in the locked check,
            // so surrounding spaces on either side don't cause a mismatch.
            var itemId = request.ItemIds!.Single().Trim();
            var transaction = await _orderDb.Database.BeginTransactionAsync();
            BaseOrderEntity changedOrder;
            RenewalInfoModel result;
            try
            {
                // This unlocked read is used only to learn the OrderId; every condition is checked
                // again on the locked copy below, since the row can change between the two reads.
                var current = await _orderDb.BaseOrderLineItems.AsNoTracking().SingleOrDefaultAsync(x => x.ApplicationId == appId && x.LineItemId == lineItemId);
                if (current is null) throw new ArgumentException("LoanChangedPleaseReload");
                // UPDLOCK with HOLDLOCK keeps the order row locked until the transaction ends, so
                // a second renewal of the same order waits here instead of counting renewals and
                // numbering forms from the same state. The order is locked before the loan line.
                changedOrder = await _orderDb.BaseOrders.FromSqlInterpolated($@"
                SELECT * FROM BaseOrders WITH (UPDLOCK, HOLDLOCK)
                WHERE ApplicationId = {appId} AND Id = {current.OrderId}").SingleOrDefaultAsync()
                    ?? throw new ArgumentException("BorrowOrderNotFound");
                // Neither FromSqlInterpolated query uses AsNoTracking, so EF tracks the order and
                // the loan, and SaveChangesAsync writes the changes made to them below.
                var loan = await _orderDb.BaseOrderLineItems.FromSqlInterpolated($@"
                SELECT * FROM BaseOrderLineItems WITH (UPDLOCK, HOLDLOCK)
                WHERE ApplicationId = {appId} AND LineItemId = {lineItemId}").SingleOrDefaultAsync();
                // Rejects the request when the order isn't a borrow order or when the loan is
                // missing, is a renewal copy, is not Loan or Overdue, or holds another item. The
                // item comparison ignores case, so a stored " ab1 " matches a requested "AB1".
                if (changedOrder.Type != "borrow" || loan is null || loan.OrigLineItemId != Guid.Empty || !IsActiveLoan(loan) || !string.Equals(loan.ItemId?.Trim(), itemId, StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("LoanChangedPleaseReload");
                PopulateMetadataContentObjs(loan);
                PopulateMetadataContentObjs(changedOrder);
                // Prefers the parsed metadata list and falls back to GetMetaValue over the raw
                // text. A loan with no recorded policy, or one whose value doesn't parse as a
                // Guid, passes; only a parseable id that differs from the requested policy is
                // rejected.
                var policyRaw = loan.MetadataContentObjs?.GetMetadataValue("CirculationPolicyId") ?? GetMetaValue(loan.MetadataContent, loan.Metadata, "CirculationPolicyId");
                if (Guid.TryParse(policyRaw, out var snapshotPolicyId) && snapshotPolicyId != policy.Id) throw new ArgumentException("CirculationPolicyMismatch");
                var forms = await _orderDb.BaseOrderForms.AsNoTracking().Where(x => x.ApplicationId == appId && x.OrderId == changedOrder.Id).ToListAsync();
                // The borrow form is the one the loan line belongs to and serves as the template
                // for the renewal form; the full form list is also passed on so CreateRenewalForm
                // can number the new form.
                var borrowForm = forms.SingleOrDefault(x => x.OrderFormId == loan.OrderFormId && x.Type == "borrow") ?? throw new ArgumentException("BorrowFormNotFound");
                // This is built under the locks, so the renewal count and due date that the limit
                // and date checks use cannot be changed by a concurrent renewal of the same order.
                result = await BuildInfoAsync(appId, loan, changedOrder, policy.Name, policy.MaxRenewalCount);
                if (!result.CanRenew) throw new InvalidOperationException("RenewalLimitReached");
                // The target is compared with the day of the current due date, so a target on that
                // same day or earlier is rejected; when no due date could be parsed, the check is
                // skipped.
                var targetDueDate = request.GetTargetExtendDate(null)!.Value;
                if (result.CurrentDueDate.HasValue && targetDueDate <= result.CurrentDueDate.Value.Date)
                    throw new ArgumentException("NewDueDateMustBeAfterCurrentDueDate");
                // One UTC timestamp is shared by the loan, the order, the new form and the new
                // line, so every row of this renewal carries the same time.
                var recordedAt = DateTime.UtcNow;
                var renewalForm = CreateRenewalForm(borrowForm, forms, recordedAt, actor.UserId);
                var currentDueDateText = result.CurrentDueDate?.ToString("yyyy-MM-dd") ?? string.Empty;
                var nextCount = result.RenewalCount + 1;
                // The line is created before the loan's metadata is rewritten below, so it copies
                // the loan's metadata text as it stood before this renewal.
                var renewalLine = CreateRenewalLine(loan, renewalForm, recordedAt, actor.UserId);
                // If the stored text did not deserialize into a metadata list, the properties of
                // an object-shaped JSON text are carried over one by one. Any other content, or a
                // parse failure, leaves the list empty, and the serialization below then stores
                // only the keys set here.
                if (loan.MetadataContentObjs is null)
                {
                    loan.MetadataContentObjs = new List<MetadataValue>();
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(loan.MetadataContent) && JToken.Parse(loan.MetadataContent) is JObject legacy)
                            foreach (var prop in legacy.Properties()) loan.MetadataContentObjs.SetMetadataValue(prop.Name, prop.Value.ToString());
                    }
                    catch { }
                }
                // Records the previous due date (empty text when none was found), the new due date
                // as yyyy-MM-dd and the incremented count; a loan with 1 counted renewal gets
                // RenewalCount 2.
                loan.MetadataContentObjs.SetMetadataValue("RenewalOldDueDate", currentDueDateText);
                loan.MetadataContentObjs.SetMetadataValue("customTermEndDate", targetDueDate.ToString("yyyy-MM-dd"));
                loan.MetadataContentObjs.SetMetadataValue("RenewalCount", nextCount.ToString());
                loan.MetadataContent = JsonConvert.SerializeObject(loan.MetadataContentObjs);
                // Setting Loan also moves an Overdue loan back to Loan now that its due date has
                // been extended.
                loan.OrderStatusObj = OrderStatusEnum.Loan;
                loan.LastModifiedOnDate = recordedAt; loan.LastModifiedByUserId = actor.UserId;
                _orderDb.BaseOrderForms.Add(renewalForm);
                _orderDb.BaseOrderLineItems.Add(renewalLine);
                // The order's term end only moves forward. It is set when it had none or when the
                // target is later than its current day, so renewing one loan to a date before the
                // order's current term end leaves the order date as it was.
                if (!changedOrder.CustomTermEndDate.HasValue || targetDueDate > changedOrder.CustomTermEndDate.Value.Date)
                {
                    changedOrder.CustomTermEndDate = targetDueDate;
                    // The order's metadata text is rewritten only when it was parsed into a list;
                    // otherwise only the column changes.
                    if (changedOrder.MetadataContentObjs is not null)
                    {
                        changedOrder.MetadataContentObjs.SetMetadataValue("customTermEndDate", targetDueDate.ToString("yyyy-MM-dd"));
                        changedOrder.MetadataContent = JsonConvert.SerializeObject(changedOrder.MetadataContentObjs);
                    }
                }
                changedOrder.LastModifiedOnDate = recordedAt; changedOrder.LastModifiedByUserId = actor.UserId;
                // The two tracked updates and the two added rows are saved in one call inside the
                // transaction, before the commit.
                await _orderDb.SaveChangesAsync();
                await transaction.CommitAsync();
                // These are updated only after the commit, so the returned model describes the
                // saved state.
                result.CurrentDueDate = targetDueDate; result.RenewalCount = nextCount;
            }
            finally { if (transaction is not null) await transaction.DisposeAsync(); }
            // Each action goes through PublishAfterCommit separately, so a failing cache removal
            // or interceptor is logged and the following ones still run.
            await PublishAfterCommit(() => _cache.Remove(OrderCacheHelper.BuildCacheKey(appId, changedOrder.Id)), changedOrder.Id);
            foreach (var interceptor in _beforeInterceptors.OrderBy(x => x.Order)) await PublishAfterCommit(() => interceptor.Intercept(changedOrder, actor), changedOrder.Id);
            foreach (var interceptor in _afterInterceptors.OrderBy(x => x.Order)) await PublishAfterCommit(() => interceptor.Intercept(changedOrder, actor), changedOrder.Id);
            return result;
        }

        /// <summary>
        /// The optional lookups for order number and reader details swallow their failures and fall
        /// back to empty text; only the renewal-count queries can throw from here.
        /// </summary>
        private async Task<RenewalInfoModel> BuildInfoAsync(Guid appId, BaseOrderLineItemEntity loan, BaseOrderEntity? order, string policyName, int? maxRenewalCount)
        {
            PopulateMetadataContentObjs(loan);
            PopulateMetadataContentObjs(order);
            // The renewal count is the number of line items that point back to this loan through
            // OrigLineItemId and sit on a "borrow-extend" form of the same order; two earlier
            // renewals leave two such lines and give 2.
            var renewalFormIds = await _orderDb.BaseOrderForms.AsNoTracking().Where(x => x.ApplicationId == appId && x.OrderId == loan.OrderId && x.Type == "borrow-extend").Select(x => x.OrderFormId).ToListAsync();
            var renewalCount = await _orderDb.BaseOrderLineItems.AsNoTracking().CountAsync(x => x.ApplicationId == appId && x.OrderId == loan.OrderId && x.OrigLineItemId == loan.LineItemId && renewalFormIds.Contains(x.OrderFormId));
            // The due date is taken from the loan's metadata, then the order column, then the
            // order's metadata, and the first non-blank value wins. It is parsed when the model is
            // built, and unparseable text gives a null CurrentDueDate.
            var dueDateRaw = GetMetaValue(loan.MetadataContent, loan.Metadata, "customTermEndDate")
                ?? order?.CustomTermEndDate?.ToString("yyyy-MM-dd")
                ?? GetMetaValue(order?.MetadataContent, order?.Metadata, "customTermEndDate");

            // ── Resolve OrderNumber: order → metadata (MaPhieu) → borrow form → direct SELECT from BaseOrders ──
            var resolvedOrderNumber = !string.IsNullOrWhiteSpace(order?.OrderNumber)
                ? order!.OrderNumber
                : (GetMetaValue(order?.MetadataContent, order?.Metadata, "MaPhieu")
                   ?? GetMetaValue(loan.MetadataContent, loan.Metadata, "MaPhieu")
                   ?? string.Empty);

            // This step reads the order's "borrow" form, first its column and then its metadata.
            // FirstOrDefault has no ordering, so if there are several borrow forms, any one of
            // them may be read.
            if (string.IsNullOrWhiteSpace(resolvedOrderNumber))
            {
                var borrowForm = await _orderDb.BaseOrderForms.AsNoTracking()
                    .FirstOrDefaultAsync(x => x.ApplicationId == appId && x.OrderId == loan.OrderId && x.Type == "borrow");
                resolvedOrderNumber = !string.IsNullOrWhiteSpace(borrowForm?.OrderNumber)
                    ? borrowForm!.OrderNumber
                    : (GetMetaValue(borrowForm?.MetadataContent, borrowForm?.Metadata, "MaPhieu") ?? string.Empty);
            }

            // This step runs a raw query on the context's connection and opens the connection if
            // it is closed; any exception is swallowed and the order number stays empty.
            if (string.IsNullOrWhiteSpace(resolvedOrderNumber))
            {
                try
                {
                    var conn = _orderDb.Database.GetDbConnection();
                    if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = "SELECT TOP 1 OrderNumber FROM BaseOrders WHERE ApplicationId = @appId AND Id = @oid";
                    var p = cmd.CreateParameter(); p.ParameterName = "@appId"; p.Value = appId; cmd.Parameters.Add(p);
                    var r = cmd.CreateParameter(); r.ParameterName = "@oid"; r.Value = loan.OrderId; cmd.Parameters.Add(r);
                    var scalar = await cmd.ExecuteScalarAsync();
                    if (scalar != null && scalar != DBNull.Value && !string.IsNullOrWhiteSpace(scalar.ToString()))
                        resolvedOrderNumber = scalar.ToString();
                }
                catch { /* keep empty */ }
            }

            // ── Resolve ReaderName + ReaderCode ──
            // Fallback theo chuỗi: loan → order → BaseOrderAddresses → CustomerId → ResPartner.
            var readerName = string.IsNullOrWhiteSpace(loan.CustomerName)
                ? order?.CustomerName ?? string.Empty
                : loan.CustomerName;
            // The loan and order lookups both go through GetMetaValue with the "SoThe" key, so
            // blank values count as missing and the search moves on.
            var readerCode = GetMetaValue(loan.MetadataContent, loan.Metadata, "SoThe");
            if (string.IsNullOrWhiteSpace(readerCode))
                readerCode = GetMetaValue(order?.MetadataContent, order?.Metadata, "SoThe");

            // Fallback: SoThe từ BaseOrderAddresses.MetadataContent (SELECT trực tiếp).
            if (string.IsNullOrWhiteSpace(readerCode))
            {
                try
                {
                    var conn = _orderDb.Database.GetDbConnection();
                    if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    // Only the first address row is read, and its metadata text goes through
                    // GetMetaValue with no Metadata fallback.
                    cmd.CommandText = "SELECT TOP 1 MetadataContent FROM BaseOrderAddresses WHERE ApplicationId = @appId AND OrderId = @oid";
                    var p = cmd.CreateParameter(); p.ParameterName = "@appId"; p.Value = appId; cmd.Parameters.Add(p);
                    var r = cmd.CreateParameter(); r.ParameterName = "@oid"; r.Value = loan.OrderId; cmd.Parameters.Add(r);
                    var addrScalar = await cmd.ExecuteScalarAsync();
                    if (addrScalar != null && addrScalar != DBNull.Value)
                        readerCode = GetMetaValue(addrScalar.ToString()!, null, "SoThe");
                }
                catch { /* keep empty */ }
            }

            // A non-GUID CustomerId is treated as the reader code.
            if (string.IsNullOrWhiteSpace(readerCode)
                && !string.IsNullOrWhiteSpace(loan.CustomerId)
                && !Guid.TryParse(loan.CustomerId, out _))
            {
                // The loan's CustomerId is tried before the order's.
                readerCode = loan.CustomerId;
            }

            // This check runs only when the loan's CustomerId supplied nothing.
            if (string.IsNullOrWhiteSpace(readerCode)
                && !string.IsNullOrWhiteSpace(order?.CustomerId)
                && !Guid.TryParse(order.CustomerId, out _))
            {
                readerCode = order.CustomerId;
            }

            // Fallback tra ResPartner theo CustomerId — chỉ điền các giá trị còn thiếu.
            var customerId = !string.IsNullOrWhiteSpace(order?.CustomerId) ? order.CustomerId : loan.CustomerId;
            // Here the order's CustomerId is preferred over the loan's. The query compares it with
            // ResPartner's Id, its UserId or its Code, so either a Guid or a plain code can find
            // the partner.
            if (!string.IsNullOrWhiteSpace(customerId))
            {
                try
                {
                    var conn = _orderDb.Database.GetDbConnection();
                    if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();
                    await using var cmd = conn.CreateCommand();
                    cmd.CommandText = @"
                    SELECT TOP 1 Code, Name FROM ResPartner
                    WHERE ApplicationId = @appId
                      AND (CAST(Id AS NVARCHAR(50)) = @cid OR CAST(UserId AS NVARCHAR(50)) = @cid OR Code = @cid)";
                    var p = cmd.CreateParameter(); p.ParameterName = "@appId"; p.Value = appId; cmd.Parameters.Add(p);
                    var p2 = cmd.CreateParameter(); p2.ParameterName = "@cid"; p2.Value = customerId; cmd.Parameters.Add(p2);
                    await using var reader = await cmd.ExecuteReaderAsync();
                    // Only the first row is read, and each column fills a value only if it is
                    // still blank, so a name already taken from the loan or order is kept.
                    if (await reader.ReadAsync())
                    {
                        if (string.IsNullOrWhiteSpace(readerCode) && !reader.IsDBNull(0)) readerCode = reader.GetString(0);
                        if (string.IsNullOrWhiteSpace(readerName) && !reader.IsDBNull(1)) readerName = reader.GetString(1);
                    }
                }
                catch { /* keep empty */ }
            }

            // Missing text values become empty strings, and CurrentDueDate keeps only the date
            // part.
            return new RenewalInfoModel
            {
                LineItemId = loan.LineItemId,
                OrderNumber = resolvedOrderNumber,
                ReaderCode = readerCode ?? string.Empty,
                ReaderName = readerName ?? string.Empty,
                ItemId = loan.ItemId ?? string.Empty,
                ItemName = loan.ItemName ?? string.Empty,
                CurrentDueDate = DateTime.TryParse(dueDateRaw, out var due) ? due.Date : null,
                RenewalCount = renewalCount,
                MaxRenewalCount = maxRenewalCount,
                PolicyName = policyName
            };
        }

        // ── Shared helper: populate MetadataContentObjs once after load ──────────────

        private static void PopulateMetadataContentObjs(BaseOrderLineItemEntity? entity)
        {
            // Parses the stored text into the list at most once: an existing list is kept, while
            // blank or unparseable text leaves it null, which RenewAsync handles by building a new
            // list.
            if (entity is null) return;
            if (entity.MetadataContentObjs is null && !string.IsNullOrWhiteSpace(entity.MetadataContent))
            {
                try { entity.MetadataContentObjs = JsonConvert.DeserializeObject<List<MetadataValue>>(entity.MetadataContent); }
                catch { }
            }
        }

        /// <summary>
        /// Same steps as the overload above, for order entities; because an existing list is kept,
        /// the repeated calls from GetInfoAsync and BuildInfoAsync do no extra parsing.
        /// </summary>
        private static void PopulateMetadataContentObjs(BaseOrderEntity? entity)
        {
            if (entity is null) return;
            if (entity.MetadataContentObjs is null && !string.IsNullOrWhiteSpace(entity.MetadataContent))
            {
                try { entity.MetadataContentObjs = JsonConvert.DeserializeObject<List<MetadataValue>>(entity.MetadataContent); }
                catch { }
            }
        }

        // ── Existing helpers ──────────────────────────────────────────────────────────

        private static string? GetMetaValue(string? metadataContent, string? metadata, string key)
        {
            // Primary: List<MetadataValue>
            if (!string.IsNullOrWhiteSpace(metadataContent))
            {
                try
                {
                    // The first non-blank value found is returned, trying the list format, then an
                    // array of field objects or a keyed object, then the same two shapes in
                    // metadata; the result is null when none of them gives a value.
                    var objs = JsonConvert.DeserializeObject<List<MetadataValue>>(metadataContent!);
                    var v = objs?.GetMetadataValue(key);
                    if (!string.IsNullOrWhiteSpace(v)) return v;
                }
                catch { /* not a List<MetadataValue> — try legacy below */ }

                // Legacy format 1: JArray of objects {"fieldName":"key","fieldValues":"value"}
                try
                {
                    // Object-shaped text arrives here after the list parse fails; for example,
                    // {"SoThe":"A1"} returns "A1" for the key SoThe. The object key lookup is
                    // case-sensitive, while array field names are matched ignoring case.
                    var parsed = JToken.Parse(metadataContent!);
                    if (parsed is JArray arr)
                    {
                        foreach (var item in arr)
                        {
                            // Entries whose name doesn't match are skipped, and a matching entry
                            // with a blank value doesn't end the search, so a later entry with the
                            // same name can still supply the value.
                            if (!string.Equals(item["fieldName"]?.ToString(), key, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(item["FieldName"]?.ToString(), key, StringComparison.OrdinalIgnoreCase)) continue;
                            var val = item["fieldValues"]?.ToString()
                                   ?? item["FieldValues"]?.ToString()
                                   ?? item["fieldValueTexts"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(val)) return val;
                        }
                    }
                    else if (parsed is JObject obj)
                    {
                        var val = obj[key]?.ToString();
                        if (!string.IsNullOrWhiteSpace(val)) return val;
                    }
                }
                catch { }
            }

            // Legacy fallback: JObject or JArray in Metadata
            if (!string.IsNullOrWhiteSpace(metadata))
            {
                try
                {
                    // For Metadata the object shape is tried first, and array entries are read
                    // only from fieldValues or FieldValues.
                    var parsed = JToken.Parse(metadata!);
                    if (parsed is JObject obj)
                    {
                        var val = obj[key]?.ToString();
                        if (!string.IsNullOrWhiteSpace(val)) return val;
                    }
                    else if (parsed is JArray arr)
                    {
                        foreach (var item in arr)
                        {
                            if (!string.Equals(item["fieldName"]?.ToString(), key, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(item["FieldName"]?.ToString(), key, StringComparison.OrdinalIgnoreCase)) continue;
                            var val = item["fieldValues"]?.ToString() ?? item["FieldValues"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(val)) return val;
                        }
                    }
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Only an active policy of the same application is accepted, and both public methods call
        /// this before reading any loan.
        /// </summary>
        private async Task<GALREVAN.SLibrary.Entities.CirculationPolicy> GetPolicyAsync(Guid appId, Guid policyId) => await _libraryDb.CirculationPolicies.AsNoTracking().SingleOrDefaultAsync(x => x.ApplicationId == appId && x.Id == policyId && x.IsActive) ?? throw new ArgumentException("ActiveCirculationPolicyNotFound");
        /// <summary>
        /// A null request fails through the null-conditional Command check. The request must be a
        /// "borrow-extend" command with an extend date, a policy id, exactly one line id and
        /// exactly one non-blank item id.
        /// </summary>
        private static void ValidateRequest(CommandLineItemModel request) { if (request?.Command != "borrow-extend" || !request.ExtendDate.HasValue || !request.CirculationPolicyId.HasValue || request.ItemIds?.Count != 1 || request.LineItemIds?.Count != 1 || string.IsNullOrWhiteSpace(request.ItemIds[0])) throw new ArgumentException("InvalidRenewalRequest"); }
        /// <summary>
        /// Loan and Overdue are the only statuses treated as an active loan by both the info lookup
        /// and the renewal.
        /// </summary>
        private static bool IsActiveLoan(BaseOrderLineItemEntity loan) => loan.OrderStatusObj == OrderStatusEnum.Loan || loan.OrderStatusObj == OrderStatusEnum.Overdue;
        /// <summary>
        /// The borrow form's order, order number, billing address and metadata are copied onto a
        /// new form of type "borrow-extend".
        /// </summary>
        private static BaseOrderFormEntity CreateRenewalForm(BaseOrderFormEntity borrowForm, IEnumerable<BaseOrderFormEntity> forms, DateTime recordedAt, Guid actorId)
        {
            // Names of all non-borrow forms are parsed as integers, with non-numeric names
            // counting as 0, and the maximum plus one is used. Names 1, 2 and abc give 3, and an
            // order with no such forms gives 1.
            var nextIndex = forms.Where(x => x.Type != "borrow").Select(x => int.TryParse(x.Name, out var i) ? i : 0).DefaultIfEmpty().Max() + 1;
            return new BaseOrderFormEntity
            {
                ApplicationId = borrowForm.ApplicationId,
                OrderId = borrowForm.OrderId,
                OrderFormId = Guid.NewGuid(),
                Name = nextIndex.ToString(),
                OrderNumber = borrowForm.OrderNumber,
                Type = "borrow-extend",
                BillingAddressId = borrowForm.BillingAddressId,
                MetaContentType = borrowForm.MetaContentType,
                Metadata = borrowForm.Metadata,
                MetadataContent = borrowForm.MetadataContent,
                // timestamps are set explicitly
                CreatedOnDate = recordedAt,
                LastModifiedOnDate = recordedAt,
                CreatedByUserId = actorId,
                LastModifiedByUserId = actorId
            };
        }
        /// <summary>
        /// The copy line records one renewal. Its OrigLineItemId is how BuildInfoAsync counts
        /// renewals, and its LoanExtend status is outside what IsActiveLoan accepts.
        /// </summary>
        private static BaseOrderLineItemEntity CreateRenewalLine(BaseOrderLineItemEntity loan, BaseOrderFormEntity form, DateTime recordedAt, Guid actorId) => new BaseOrderLineItemEntity
        {
            ApplicationId = loan.ApplicationId,
            OrderId = loan.OrderId,
            OrderFormId = form.OrderFormId,
            LineItemId = Guid.NewGuid(),
            OrigLineItemId = loan.LineItemId,
            CustomerId = loan.CustomerId,
            CustomerName = loan.CustomerName,
            ItemId = loan.ItemId,
            ItemName = loan.ItemName,
            ItemDescription = loan.ItemDescription,
            Unit = loan.Unit,
            Quantity = loan.Quantity,
            ReturnQuantity = loan.ReturnQuantity,
            OrderStatusObj = OrderStatusEnum.LoanExtend,
            MetaContentType = loan.MetaContentType,
            MetadataContent = loan.MetadataContent,
            // explicit timestamps (see CreateRenewalForm)
            CreatedOnDate = recordedAt,
            LastModifiedOnDate = recordedAt,
            CreatedByUserId = actorId,
            LastModifiedByUserId = actorId
        };
        /// <summary>
        /// Runs one post-commit action and logs any exception with the order id instead of
        /// rethrowing; the renewal is already committed by then, and the caller still receives its
        /// result.
        /// </summary>
        private async Task PublishAfterCommit(Func<Task> publish, Guid orderId)
        {
            try { await publish(); }
            catch (Exception ex) { _logger.LogError(ex, "Renewal committed for order {OrderId}; cache/index notification failed", orderId); }
        }
    }
}
