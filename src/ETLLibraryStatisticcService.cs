/*
 * Builds monthly library statistics from borrow orders, reader users and content nodes, stores
 * them through a repository, and reads them back as one merged record. SaveAsync calls
 * GenerateStatistic once for a single month, or twelve times for a whole year, and then hands
 * every record to the repository in one call. GenerateStatistic runs five queries against the
 * order, user and node services and reduces the results to counts and per-key count lists.
 * GetAsync loads stored records for a query and merges them, summing the month-bound figures and
 * taking the point-in-time figures from the first record. JobSaveAsync queues SaveAsync as a
 * Hangfire background job for one month.
 */
using Hangfire;
using LinqKit;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Model;

namespace GALREVAN.SLibrary.Business
{
    /// <summary>
    /// Keeps no state beyond its four injected dependencies, so each call works only from the
    /// services and the repository.
    /// </summary>
    public class ETLLibraryStatisticcService : IETLLibraryStatisticcService
    {
        private readonly IETLLibraryStatisticcRepository _libraryStatisticRepository;
        private readonly IOrderService _orderService;
        private readonly IUserService _userService;
        private readonly INodeService _nodeService;
        public ETLLibraryStatisticcService(
                                                      IETLLibraryStatisticcRepository libraryStatisticRepository,
                                                      IOrderService orderService,
                                                      IUserService userService,
                                                      INodeService nodeService)
        {
            _orderService = orderService;
            _userService = userService;
            _nodeService = nodeService;
            _libraryStatisticRepository = libraryStatisticRepository;
        }

        /// <summary>
        /// Month 0 means the whole year: with Year 2024 it builds twelve records, January through
        /// December, and each one is awaited before the next starts.
        /// </summary>
        public async Task<List<ETLLibraryStatisticc>> SaveAsync(Guid applicationId, ETLLibraryStatisticcQueryModel model)
        {
            var listStatisticLibrary = new List<ETLLibraryStatisticc>();
            if(model.Month == 0)
            {
                for(var month = 1; month <= 12; month++){
                    var statistic = await GenerateStatistic(applicationId, month, model.Year);
                    listStatisticLibrary.Add(statistic);
                }
            }
            else {
                var statistic = await GenerateStatistic(applicationId, model.Month, model.Year);
                listStatisticLibrary.Add(statistic);
            }

            // Every record goes to the repository in one call, and the list it returns is passed
            // back unchanged.
            return await _libraryStatisticRepository.SaveAsync(applicationId, listStatisticLibrary);
        }

        /// <summary>
        /// The month window runs from the first to the last calendar day, e.g. year 2024, month 2
        /// gives 1 Feb 00:00 to the last instant of 29 Feb, so the queries' inclusive upper bound
        /// takes the last day whole.
        /// </summary>
        private async Task<ETLLibraryStatisticc> GenerateStatistic(Guid applicationId, int month, int year){
            var fromDate = new DateTime(year,month,1);
            var toDate = new DateTime(year,month,1).AddMonths(1).AddTicks(-1);
            // Fetches borrow orders whose NgayMuon metadata matches today's date; only their
            // distinct customers are counted below.
            var borrowedForDay = await _orderService.GetAllAsync(applicationId, new BaseOrderQueryModel()
            {
                Type = "borrow",
                PageSize = 999,
                MetaDataQueries =
                [
                    new MetadataFilterQuery()
                    {
                        CombineOperators = CombineOperatorType.AND.ToString(),
                        LinkCombineOperators = CombineOperatorType.OR.ToString(),
                        Filters =
                        [
                            new MetadataFilterObject()
                            {
                                LinkCombineOperators = CombineOperatorType.OR.ToString(),
                                FieldName = "NgayMuon",
                                Compare =
                                [
                                    new CompareModel()
                                    {
                                        // This is today's local date as yyyy-MM-dd, not the month
                                        // being generated, so every record built in one run gets
                                        // the same value, including all twelve of a Month 0 run.
                                        FieldValues = DateTime.Now.ToString("yyyy-MM-dd"),
                                        FieldOperator = FieldOperatorType.INCLUDE.ToString(),
                                        DataType = DataType.LIST.ToString()
                                    }
                                ]
                            }
                        ]
                    }
                ]
            });

            // A customer with several matching orders counts once, so three orders from two
            // customers give 2.
            var distinctCustomers = borrowedForDay.Content.Select(x => x.CustomerId).Distinct().ToList();

            // Fetches borrow orders whose custom term end date falls within seven days of now in
            // UTC; like the previous query, it ignores the month and year arguments.
            var booksDue = await _orderService.GetAllAsync(applicationId, new BaseOrderQueryModel()
            {
                Type = "borrow",
                PageSize = 999,
                CustomTermEndDateFrom = DateTime.UtcNow,
                CustomTermEndDateTo = DateTime.UtcNow.AddDays(7)
            });

            var booksDueWithin7Days = new List<ILineItem>();
            // Counts line items, not orders: two due orders with three items and one item give 4.
            // Orders whose first borrow form is missing or has no items add nothing.
            foreach (var orderGroup in booksDue.Content)
            {
                var form = orderGroup.GetOrCreateFirstForm("borrow");

                if (form != null && form.LineItems != null && form.LineItems.Any())
                {
                    booksDueWithin7Days.AddRange(form.LineItems);
                }
            }

            // Fetches borrow orders created inside the month window; both the pending count and
            // the per-archive-type borrow counts come from this one result.
            var orderGroupsInRange = await _orderService.GetAllAsync(applicationId, new BaseOrderQueryModel()
            {
                Type = "borrow",
                PageSize = 999,
                CreateOnDateFrom = fromDate,
                CreateOnDateTo = toDate
            });

            // Only orders whose status is InProgress count as pending.
            var registerPendingBorrow = orderGroupsInRange.Content.Where(x => x.StatusEnumObj == OrderStatusEnum.InProgress).ToList();

            var registerIndividual = new List<ILineItem>();
            foreach (var orderGroup in orderGroupsInRange.Content)
            {
                var form = orderGroup.GetOrCreateFirstForm("borrow");
                if(form != null && form.LineItems != null && form.LineItems.Any()){
                    registerIndividual.AddRange(form.LineItems);
                }
            }

            // Groups items by the pair of ArchiveTypeId value and its display text; an item with
            // no metadata list gets null for both and falls into one shared null group.
            var borrowCountQuery = registerIndividual.GroupBy(x => new {ArchiveTypeId = x.MetadataContentObjs?.GetFieldValueTexts("ArchiveTypeId"), ArchiveTypeName = x.MetadataContentObjs?.GetMetadataTextValue("ArchiveTypeId")})
                .Select(z => new LibraryCountModel()
                {
                    Key = z.Key.ArchiveTypeId,
                    Label = z.Key.ArchiveTypeName,
                    Value = z.Count()
                });

            var borrowedBooksCountObj = new List<LibraryCountModel>();
            borrowedBooksCountObj.AddRange(borrowCountQuery);

            // Fetches reader users created inside the month window, requested with a page size of
            // 99.
            var readerCountQuery = await _userService.ListAsync(applicationId, new UserQueryModel()
            {
                UserTypes = new List<UserTypeEnum> { UserTypeEnum.ReaderUser },
                PageSize = 99,
                CreatedOnDateFrom = fromDate,
                CreatedOnDateTo = toDate
            });
            // Counts readers per group; the group id becomes a string key so these entries share
            // the LibraryCountModel shape with the other lists.
            var readerCount = readerCountQuery.GroupBy(x => new {x.GroupId, x.GroupName})
                .Select(z => new LibraryCountModel()
                {
                    Key = z.Key.GroupId.ToString(),
                    Label = z.Key.GroupName,
                    Value = z.Count()
                });
            var readerCountObj = new List<LibraryCountModel>();
            readerCountObj.AddRange(readerCount);

            // Fetches variant nodes created in the month; only their count is used, as
            // RegisterIndividual.
            var variant = await _nodeService.GetAllAsync(applicationId, new NodeQueryModel()
            {
                PageSize = 999,
                Type = "variant",
                CreatedOnDateFrom = fromDate,
                CreatedOnDateTo = toDate
            });

            var centralizedProcessing = await _nodeService.GetAllAsync(applicationId, new NodeQueryModel()
            {
                PageSize = 999,
                Type = "filenet-record",
                CreatedOnDateFrom = fromDate,
                CreatedOnDateTo = toDate
            });

            // When MetadataObj is null the key is null, but when only the field is missing
            // GetMetaFieldValue returns an empty string, so those two cases form separate groups.
            var query = centralizedProcessing.Content.GroupBy(x => new {ArchiveTypeId = x.MetadataObj?.GetMetaFieldValue("ArchiveTypeId"), ArchiveTypeName = x.MetadataObj?.GetMetaFieldValueTexts("ArchiveTypeId")})
                .Select(z => new LibraryCountModel()
                {
                    Key = z.Key.ArchiveTypeId,
                    Label = z.Key.ArchiveTypeName,
                    Value = z.Count()
                });
            var booksCountObj = new List<LibraryCountModel>();
            booksCountObj.AddRange(query);

            // RegisterIndividual holds the variant node count; the line items gathered in
            // registerIndividual feed only BorrowedBooksCountObjs.
            return new ETLLibraryStatisticc
                {
                    ApplicationId = applicationId,
                    BorrowedForDay = distinctCustomers.Count(),
                    RegisterIndividual = variant.Content.Count(),
                    RegisterPendingBorrow= registerPendingBorrow.Count(),
                    BooksDueWithin7Days = booksDueWithin7Days.Count(),
                    ReaderCountObjs = readerCountObj,
                    BooksCountObjs = booksCountObj,
                    BorrowedBooksCountObjs = borrowedBooksCountObj,
                    Month = month,
                    Year = year
                };
        }

        /// <summary>
        /// Merges every stored record the repository returns for the query into one.
        /// RegisterIndividual, RegisterPendingBorrow and the three count lists are summed, while
        /// BorrowedForDay and BooksDueWithin7Days come from the first record, because those were
        /// computed from the generation date rather than the month.
        /// </summary>
        public async Task<ETLLibraryStatisticc> GetAsync(Guid applicationId, ETLLibraryStatisticcQueryModel model)
        {
            var list = await _libraryStatisticRepository.GetAsync(applicationId, model);
            // No stored records gives null rather than an empty record, so callers need to check
            // for it.
            if (list.Count() == 0)
            {
                return null;
            }
                        
            var borrowedBooksCountObjsCompute = new List<LibraryCountModel>();
            var readerCountObjsCompute = new List<LibraryCountModel>();
            var booksCountObjsCompute = new List<LibraryCountModel>();

            foreach (var item in list)
            {
                var borrowedBooksCountObjs = item.BorrowedBooksCountObjs;
                borrowedBooksCountObjsCompute.AddRange(borrowedBooksCountObjs);
                var readerCountObjs = item.ReaderCountObjs;
                readerCountObjsCompute.AddRange(readerCountObjs);
                var booksCountObjs = item.BooksCountObjs;
                booksCountObjsCompute.AddRange(booksCountObjs);
            }
            // Entries from different months merge when both Key and Label match: Key A with Label
            // X valued 3 in one month and 5 in another becomes one entry valued 8. The same key
            // with a different label stays a separate entry.
            var groupedBorrowedBooks = borrowedBooksCountObjsCompute
                .GroupBy(x => new { x.Key, x.Label })
                .Select(g => new LibraryCountModel
                {
                    Key = g.Key.Key,
                    Label = g.Key.Label,
                    Value = g.Sum(x => x.Value)
                })
                .ToList();
            
            var groupedReaderCountObjs = readerCountObjsCompute
                .GroupBy(x => new { x.Key, x.Label })
                .Select(g => new LibraryCountModel
                {
                    Key = g.Key.Key,
                    Label = g.Key.Label,
                    Value = g.Sum(x => x.Value)
                })
                .ToList();
            
            var groupedBooksCountObjs = booksCountObjsCompute
                .GroupBy(x => new { x.Key, x.Label })
                .Select(g => new LibraryCountModel
                {
                    Key = g.Key.Key,
                    Label = g.Key.Label,
                    Value = g.Sum(x => x.Value)
                })
                .ToList();
            
            return new ETLLibraryStatisticc
            {
                ApplicationId = applicationId,
                BorrowedForDay = list.FirstOrDefault().BorrowedForDay,
                RegisterIndividual = list.Sum(x => x.RegisterIndividual),
                RegisterPendingBorrow = list.Sum(x => x.RegisterPendingBorrow),
                BooksDueWithin7Days = list.FirstOrDefault().BooksDueWithin7Days,
                BooksCountObjs = groupedBooksCountObjs,
                ReaderCountObjs = groupedReaderCountObjs,
                BorrowedBooksCountObjs = groupedBorrowedBooks,
                Year = model.Year,
                Month = model.Month
            };
        }

        /// <summary>
        /// Queues SaveAsync as a background job for only the month and year of date; the day and
        /// time are dropped, so any date in March 2024 yields the same job arguments.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public void JobSaveAsync(Guid applicationId, DateTime date){
            BackgroundJob.Enqueue(() => SaveAsync(applicationId, new ETLLibraryStatisticcQueryModel(){ Month = date.Month, Year = date.Year }));
        }
    }
}
