/*
 * Reads and stages acquisition order rows for one application through a shared SLibraryDbContext.
 * Every read filters on the application id first, so rows from other applications are never
 * returned. Add, Delete and DeleteRange only stage changes in the context, and nothing reaches the
 * database until SaveChangesAsync is called, so callers stage first and save last. Lists are read
 * without tracking, while single and batch lookups return tracked entities that a later save
 * writes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder
{
    public sealed class BookAcquisitionOrderRepository : IBookAcquisitionOrderRepository
    {
        private SLibraryDbContext _db;

        public BookAcquisitionOrderRepository(SLibraryDbContext db)
        {
            _db = db;
        }

        public async Task<BookAcquisitionOrderList> ListAsync(Guid applicationId, BookAcquisitionOrderQuery model)
        {
            // No tracking is used here, so entities returned by ListAsync are not watched by the
            // context and edits to them are not saved.
            IQueryable<Entities.BookAcquisitionOrder> query = ApplyFilters(_db.BookAcquisitionOrders.AsNoTracking(), applicationId, model);

            // The total is counted on the filtered query before paging, so it covers every match,
            // not just the returned page.
            var total = await query.CountAsync();
            // Id is the last sort key, so rows with equal dates keep a fixed order across pages.
            // Pages are one-based: page 3 with size 20 skips 40 rows.
            var data = await query
                .OrderByDescending(x => x.EntryDate)
                .ThenByDescending(x => x.CreatedOnDate)
                .ThenBy(x => x.Id)
                .Skip((model.Page - 1) * model.Size)
                .Take(model.Size)
                .ToListAsync();

            return new BookAcquisitionOrderList
            {
                Data = data,
                TotalRecords = total
            };
        }

        private static IQueryable<Entities.BookAcquisitionOrder> ApplyFilters(
            IQueryable<Entities.BookAcquisitionOrder> orders,
            Guid applicationId,
            BookAcquisitionOrderQuery model)
        {
            // The application filter is always applied. The optional filters below narrow it
            // further, and an empty Guid in LibraryId or SupplierId counts as no filter.
            IQueryable<Entities.BookAcquisitionOrder> query = orders.Where(x => x.ApplicationId == applicationId);
            if (!string.IsNullOrWhiteSpace(model.Keyword))
            {
                var keyword = model.Keyword.Trim();
                // The keyword is trimmed and matched as a substring of either the code or the
                // name.
                query = query.Where(x => x.Code.Contains(keyword) || x.Name.Contains(keyword));
            }

            if (model.LibraryId != null && model.LibraryId.Value != Guid.Empty)
            {
                query = query.Where(x => x.LibraryId == model.LibraryId.Value);
            }

            if (model.SupplierId != null && model.SupplierId.Value != Guid.Empty)
            {
                query = query.Where(x => x.SupplierId == model.SupplierId.Value);
            }

            if (model.FromDate != null)
            {
                query = query.Where(x => x.EntryDate >= model.FromDate.Value.Date);
            }

            if (model.ToDate != null)
            {
                // Both bounds are inclusive and compare against midnight of the given day. Because
                // the service stores EntryDate as a date only, an order entered on the ToDate day
                // still matches.
                query = query.Where(x => x.EntryDate <= model.ToDate.Value.Date);
            }

            return query;
        }

        public Task<Entities.BookAcquisitionOrder> FindAsync(Guid applicationId, Guid id)
        {
            // Returns null when no row matches. The result is tracked, so the service's update and
            // delete act on it directly.
            return _db.BookAcquisitionOrders.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
        }

        public Task<bool> CodeExistsAsync(Guid applicationId, string code, Guid? excludedId)
        {
            // excludedId lets an update skip its own row, so an order that keeps its current code
            // is not reported as a duplicate.
            return _db.BookAcquisitionOrders
                .AnyAsync(x => x.ApplicationId == applicationId && x.Code == code && (!excludedId.HasValue || x.Id != excludedId));
        }

        public Task<List<Entities.BookAcquisitionOrder>> FindByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            // Duplicate ids are dropped before the lookup, and ids with no matching row in this
            // application are simply absent from the result.
            var idList = ids.Distinct().ToList();
            return _db.BookAcquisitionOrders
                .Where(x => x.ApplicationId == applicationId && idList.Contains(x.Id))
                .ToListAsync();
        }

        public async Task AddAsync(Entities.BookAcquisitionOrder entity)
        {
            await _db.BookAcquisitionOrders.AddAsync(entity);
        }

        public void Delete(Entities.BookAcquisitionOrder entity)
        {
            _db.BookAcquisitionOrders.Remove(entity);
        }

        public void DeleteRange(IEnumerable<Entities.BookAcquisitionOrder> entities)
        {
            _db.BookAcquisitionOrders.RemoveRange(entities);
        }

        public Task SaveChangesAsync()
        {
            return _db.SaveChangesAsync();
        }
    }
}
