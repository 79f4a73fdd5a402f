/*
 * Applies the business rules for acquisition orders on top of the repository: it checks the
 * application id and the input, then stages changes and saves them through the same repository.
 * Create and update both run ValidateAsync, which ends with a per-application code uniqueness
 * check. Both then copy the request onto the entity with Apply, which trims text and keeps only
 * the date part of the entry date. Update and single delete load the order first, so a missing id
 * throws KeyNotFoundException before anything is staged. Each change is written with one
 * SaveChangesAsync call at the end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder
{
    public sealed class BookAcquisitionOrderService : IBookAcquisitionOrderService
    {
        private IBookAcquisitionOrderRepository _repository;

        public BookAcquisitionOrderService(IBookAcquisitionOrderRepository repository)
        {
            _repository = repository;
        }

        public Task<BookAcquisitionOrderList> ListAsync(Guid applicationId, BookAcquisitionOrderQuery query)
        {
            ValidateApplication(applicationId);
            ArgumentNullException.ThrowIfNull(query);
            // Size is forced into 1..100, so 0 becomes 1 and 500 becomes 100. Page is capped at
            // int.MaxValue / Size so the repository's (Page - 1) * Size cannot overflow: with Size
            // 100 the cap is 21474836, which gives a skip of 2147483500. The caller's query object
            // is changed in place.
            query.Size = Math.Clamp(query.Size, 1, 100);
            query.Page = Math.Clamp(query.Page, 1, int.MaxValue / query.Size);
            DateTime? fromDate = query.FromDate?.Date;
            DateTime? toDate = query.ToDate?.Date;
            // Only the date parts are compared, so a range inside a single day passes whatever
            // times are given.
            if (fromDate.HasValue && toDate.HasValue && fromDate.Value > toDate.Value)
            {
                throw new ArgumentException("Ngày bắt đầu phải nhỏ hơn hoặc bằng ngày kết thúc.");
            }
            return _repository.ListAsync(applicationId, query);
        }

        public async Task<Entities.BookAcquisitionOrder> GetAsync(Guid applicationId, Guid id)
        {
            ValidateApplication(applicationId);
            // An order that exists under another application is also reported as not found.
            return await _repository.FindAsync(applicationId, id) ?? throw new KeyNotFoundException("Không tìm thấy đơn sách.");
        }

        public async Task<Entities.BookAcquisitionOrder> CreateAsync(Guid applicationId, BookAcquisitionOrderRequest model)
        {
            await ValidateAsync(applicationId, model);
            var entity = new Entities.BookAcquisitionOrder
            {
                Id = model.Id == null || model.Id == Guid.Empty ? Guid.NewGuid() : model.Id.Value,
                ApplicationId = applicationId,
                CreatedOnDate = DateTime.UtcNow
            };
            Apply(entity, model);

            await _repository.AddAsync(entity);
            await SaveAsync();

            return entity;
        }

        public async Task<Entities.BookAcquisitionOrder> UpdateAsync(Guid applicationId, Guid id, BookAcquisitionOrderRequest model)
        {
            // Loading first makes a missing order fail with KeyNotFoundException before validation
            // runs. Passing id as excludedId lets the order keep its own code.
            var entity = await GetAsync(applicationId, id);
            await ValidateAsync(applicationId, model, id);
            Apply(entity, model);
            entity.UpdatedOnDate = DateTime.UtcNow;

            await SaveAsync();
            return entity;
        }

        public async Task DeleteAsync(Guid applicationId, Guid id)
        {
            _repository.Delete(await GetAsync(applicationId, id));
            await SaveAsync();
        }

        public async Task DeleteAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            ValidateApplication(applicationId);
            // A null list is a no-op rather than an error. Unknown ids are ignored, and nothing is
            // saved when none of them match.
            if (ids == null) return;

            var entities = await _repository.FindByIdsAsync(applicationId, ids);
            if (entities.Count > 0)
            {
                _repository.DeleteRange(entities);
                await SaveAsync();
            }
        }

        private async Task ValidateAsync(Guid applicationId, BookAcquisitionOrderRequest model, Guid? excludedId = null)
        {
            ValidateApplication(applicationId);
            ArgumentNullException.ThrowIfNull(model);

            // These explicit blank checks run before the attribute validation, so their messages
            // win for an empty or whitespace Code or Name.
            if (string.IsNullOrWhiteSpace(model.Code)) throw new ArgumentException("Số đơn không được để trống.");
            if (string.IsNullOrWhiteSpace(model.Name)) throw new ArgumentException("Tên đơn không được để trống.");
            // Throws ValidationException on the first failing attribute. validateAllProperties
            // makes StringLength and Range apply as well as Required, and lengths are checked on
            // the untrimmed text.
            Validator.ValidateObject(model, new ValidationContext(model), validateAllProperties: true);
            if (model.EntryDate == null || model.EntryDate == DateTime.MinValue) throw new ArgumentException("Ngày nhập không hợp lệ.");
            if (model.LibraryId == null || model.LibraryId == Guid.Empty) throw new ArgumentException("Vui lòng chọn thư viện.");
            // A supplier is optional, but an empty Guid is rejected and a given supplier must come
            // with a non-blank name.
            if (model.SupplierId == Guid.Empty || (model.SupplierId != null && string.IsNullOrWhiteSpace(model.SupplierName))) throw new ArgumentException("Nhà cung cấp không hợp lệ.");
            // Copies may not be fewer than titles: 5 titles with 3 copies is rejected, while 5
            // with 5 passes.
            if (model.CopyCount != null && model.TitleCount != null && model.CopyCount < model.TitleCount) throw new ArgumentException("Số bản sách phải lớn hơn hoặc bằng số đầu sách.");
            // The amount must lie between 0 and 9999999999999999.99 with at most two decimals. For
            // example, 10.125 rounds to 10.12, differs from itself and is rejected, while 10.50
            // passes. Required has already rejected a null amount, so the null-forgiving access
            // holds.
            if ((model.TotalAmount ?? 0) < 0 || model.TotalAmount > 9999999999999999.99m || decimal.Round(model.TotalAmount!.Value, 2) != model.TotalAmount) throw new ArgumentException("Tổng tiền phải lớn hơn hoặc bằng 0 và có tối đa 2 chữ số thập phân.");

            // This check runs last because it queries the database. It uses the trimmed code,
            // which matches what Apply stores.
            if (await _repository.CodeExistsAsync(applicationId, model.Code.Trim(), excludedId))
            {
                throw new InvalidOperationException("Số đơn đã tồn tại.");
            }
        }

        private Task SaveAsync() => _repository.SaveChangesAsync();

        private static void ValidateApplication(Guid applicationId)
        {
            if (applicationId == Guid.Empty) throw new ArgumentException("Ứng dụng không hợp lệ.");
        }

        private static void Apply(Entities.BookAcquisitionOrder entity, BookAcquisitionOrderRequest model)
        {
            // The null-forgiving accesses rely on ValidateAsync having run first; without it,
            // missing values can throw here.
            entity.Code = model.Code.Trim();
            entity.Name = model.Name.Trim();
            entity.EntryDate = model.EntryDate!.Value.Date;
            entity.LibraryId = model.LibraryId!.Value;
            entity.LibraryName = model.LibraryName.Trim();
            entity.SupplierId = model.SupplierId;
            // Without a supplier id, any supplied name is dropped.
            entity.SupplierName = model.SupplierId == null ? null : model.SupplierName!.Trim();
            entity.TitleCount = model.TitleCount!.Value;
            entity.CopyCount = model.CopyCount!.Value;
            entity.TotalAmount = model.TotalAmount!.Value;
        }
    }
}
