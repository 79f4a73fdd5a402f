/*
 * Keeps the reader-card fee in step between a reader's profile metadata and the reader finance
 * invoices, in both directions. SyncAccountCreationFeeInvoiceAsync takes a fee and paid flag
 * (passed in or read from the profile) and creates, settles or reprices the reader's CARD_FEE
 * invoice. When the application has no payment types yet, it first seeds a default set.
 * SyncCardFeeBackToResPartnerAsync works the other way: it sums the outstanding amount on the
 * reader's CARD_FEE invoices and writes that total and a paid/unpaid status back into the profile
 * metadata. Both sync methods swallow their own exceptions, so a failed sync leaves the reader
 * operation that called it untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.SLibrary.Business.ReaderFinance
{
    /// <summary>
    /// Triển khai dịch vụ quản lý tài chính bạn đọc (phí thư viện, đặt cược tài liệu đặc biệt, ký quỹ tài khoản).
    /// </summary>
    public sealed partial class ReaderFinanceService : IReaderFinanceService
    {
        #region Schema Auto-Initialization Guard & Financial Constraints

        /// <summary>
        /// Adds six payment types for one application and saves them at once, so the lookups that
        /// follow can find them. Each gets a new Guid and CreatedOnDate of UtcNow, but no
        /// CreatedBy. The caller only uses it when the application has no non-deleted types, so
        /// running it twice would create duplicate codes.
        /// </summary>
        private async Task<List<ReaderPaymentType>> SeedDefaultPaymentTypesAsync(Guid applicationId)
        {
            var defaults = new List<ReaderPaymentType>
            {
                new ReaderPaymentType
                {
                    // The fee and flag values set here match the fallback CARD_FEE type built
                    // further down, so a reader's card fee is priced and handled the same way
                    // whichever path creates the type.
                    Id = Guid.NewGuid(), ApplicationId = applicationId, Code = "CARD_FEE", Name = "Phí làm thẻ bạn đọc", Category = "FEE", CalculationType = "Fixed",
                    RequiresBookCopy = false, RequiresLoanTransaction = false, AllowPartialPayment = true, AllowDiscount = true, AllowRefund = false,
                    DefaultAmount = 30000m, SortOrder = 1, IsActive = true, CreatedOnDate = DateTime.UtcNow
                },
                new ReaderPaymentType
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, Code = "LOST_BOOK", Name = "Bồi thường mất sách", Category = "FEE", CalculationType = "BookValue",
                    RequiresBookCopy = true, RequiresLoanTransaction = true, AllowPartialPayment = true, AllowDiscount = true, AllowRefund = true,
                    SortOrder = 2, IsActive = true, CreatedOnDate = DateTime.UtcNow
                },
                new ReaderPaymentType
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, Code = "LATE_RETURN", Name = "Phí phạt trả muộn sách", Category = "FEE", CalculationType = "OverdueDays",
                    RequiresBookCopy = true, RequiresLoanTransaction = true, AllowPartialPayment = true, AllowDiscount = true, AllowRefund = false,
                    DefaultAmount = 2000m, SortOrder = 3, IsActive = true, CreatedOnDate = DateTime.UtcNow
                },
                new ReaderPaymentType
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, Code = "DEPOSIT", Name = "Nộp tiền ký quỹ tài khoản", Category = "DEPOSIT", CalculationType = "Manual",
                    RequiresBookCopy = false, RequiresLoanTransaction = false, AllowPartialPayment = false, AllowDiscount = false, AllowRefund = true,
                    DefaultAmount = 200000m, SortOrder = 4, IsActive = true, CreatedOnDate = DateTime.UtcNow
                },
                new ReaderPaymentType
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, Code = "BOOK_GUARANTEE", Name = "Cược tiền mượn tài liệu đặc biệt", Category = "BOOK_GUARANTEE", CalculationType = "Fixed",
                    RequiresBookCopy = true, RequiresLoanTransaction = true, AllowPartialPayment = false, AllowDiscount = false, AllowRefund = true,
                    DefaultAmount = 100000m, SortOrder = 5, IsActive = true, CreatedOnDate = DateTime.UtcNow
                },
                new ReaderPaymentType
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, Code = "MANUAL_FEE", Name = "Khoản thu phí thủ công khác", Category = "FEE", CalculationType = "Manual",
                    RequiresBookCopy = false, RequiresLoanTransaction = false, AllowPartialPayment = true, AllowDiscount = true, AllowRefund = false,
                    SortOrder = 6, IsActive = true, CreatedOnDate = DateTime.UtcNow
                }
            };

            // AddRangeAsync only stages the rows; the SaveChangesAsync right after is what writes
            // them.
            await _db.ReaderPaymentTypes.AddRangeAsync(defaults);
            await _db.SaveChangesAsync();
            return defaults;
        }

        #endregion

        /// <summary>
        /// Tự động đồng bộ khoản phí tạo tài khoản / tạo thẻ bạn đọc thành Hóa đơn / Khoản phải thu tài chính.
        /// </summary>
        public async Task SyncAccountCreationFeeInvoiceAsync(Guid applicationId, Guid readerId, decimal? explicitFeeAmount = null, bool? isPaid = null, Guid actorId = default)
        {
            // Returns silently with no side effects when either id is empty, instead of throwing
            // the way ValidateApplication does.
            if (applicationId == Guid.Empty || readerId == Guid.Empty) return;

            // Called before the try block, so an exception from schema setup reaches the caller,
            // unlike every later step.
            await EnsureSchemaAsync();

            try
            {
                // Defaults apply when nothing is passed and the profile can't be read: fee 0 and
                // paid true, which later means no invoice is created.
                decimal feeAmount = explicitFeeAmount ?? 0m;
                bool paidStatus = isPaid ?? true;
                string groupTypeCodeOrName = null;

                // 1. Nếu không truyền số tiền tường minh, thử lấy từ thông tin MetadataContent của bạn đọc trong ResPartner
                if (!explicitFeeAmount.HasValue && _resPartnerService != null)
                {
                    // Reached only when no explicit amount was given. A missing reader or missing
                    // metadata leaves the defaults of 0 and paid in place.
                    var reader = await _resPartnerService.FindAsync(applicationId, readerId);
                    if (reader?.MetadataContentObjs != null)
                    {
                        var feeStr = reader.MetadataContentObjs.GetMetaFieldValue("AccountCreationFee");
                        // The invariant culture matches the "0.##" invariant format that
                        // SyncCardFeeBackToResPartnerAsync writes, so a stored value such as
                        // "30000.5" reads back as 30000.5.
                        if (!decimal.TryParse(feeStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out feeAmount))
                            feeAmount = 0m;

                        // Any status other than "unpaid" (compared without case) counts as paid;
                        // for example, "PAID" or "paid" both give true.
                        var statusStr = reader.MetadataContentObjs.GetMetaFieldValue("AccountCreationFeeStatus");
                        // With no status, only a zero fee counts as paid, as the card reads it.
                        paidStatus = string.IsNullOrWhiteSpace(statusStr) ? feeAmount <= 0m : !string.Equals(statusStr, "unpaid", StringComparison.OrdinalIgnoreCase);

                        // Used only to label the note of a newly created invoice.
                        groupTypeCodeOrName = reader.MetadataContentObjs.GetMetaFieldValue("GroupType");
                    }
                }

                // 2. Đảm bảo các loại khoản thu (ReaderPaymentType) nền tảng đã được nạp vào hệ thống tài chính
                var existingTypesCount = await _db.ReaderPaymentTypes.AnyAsync(x => x.ApplicationId == applicationId && !x.IsDeleted);
                // Seeds the full default set only when the application has no non-deleted type at
                // all. If other types exist but CARD_FEE doesn't, the next step creates CARD_FEE
                // alone.
                if (!existingTypesCount)
                {
                    await SeedDefaultPaymentTypesAsync(applicationId);
                }

                // 3. Tìm khoản thu mẫu CARD_FEE (Phí làm thẻ bạn đọc)
                var cardFeeType = await _db.ReaderPaymentTypes.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && !x.IsDeleted && x.Code == "CARD_FEE");
                // Fallback for an application whose types exist without CARD_FEE. It is saved
                // right away so its Id can be used for the invoice lookup and creation below.
                if (cardFeeType == null)
                {
                    cardFeeType = new ReaderPaymentType
                    {
                        Id = Guid.NewGuid(),
                        ApplicationId = applicationId,
                        Code = "CARD_FEE",
                        Name = "Phí làm thẻ bạn đọc",
                        Category = "FEE",
                        CalculationType = "Fixed",
                        RequiresBookCopy = false,
                        RequiresLoanTransaction = false,
                        AllowPartialPayment = true,
                        AllowDiscount = true,
                        AllowRefund = false,
                        DefaultAmount = 30000m,
                        SortOrder = 1,
                        IsActive = true,
                        CreatedOnDate = DateTime.UtcNow,
                        CreatedBy = actorId
                    };
                    await _db.ReaderPaymentTypes.AddAsync(cardFeeType);
                    await _db.SaveChangesAsync();
                }

                // 4. Kiểm tra hóa đơn thanh toán của thẻ bạn đọc đã tồn tại chưa
                var existingInvoice = await _db.ReaderPaymentInvoices
                    .Where(x => x.ApplicationId == applicationId && x.ReaderId == readerId && x.PaymentTypeId == cardFeeType.Id && !x.IsDeleted && x.Status != "Cancelled")
                    .OrderByDescending(x => x.CreatedOnDate)
                    .FirstOrDefaultAsync();

                // The lookup above takes the newest non-deleted, non-cancelled CARD_FEE invoice
                // for the reader, so cancelling an invoice makes a new one possible on the next
                // sync.
                if (existingInvoice == null)
                {
                    // Chỉ khởi tạo hóa đơn công nợ nếu bạn đọc có áp dụng thu lệ phí tạo thẻ (FeeAmount > 0)
                    if (feeAmount > 0m)
                    {
                        // For example, a GroupType of "Student" gives the note with "(Student)"
                        // appended.
                        var invoiceNote = !string.IsNullOrWhiteSpace(groupTypeCodeOrName)
                            ? $"Phí tạo tài khoản / cấp thẻ bạn đọc ({groupTypeCodeOrName})"
                            : "Phí tạo tài khoản / cấp thẻ bạn đọc";

                        // A paid fee becomes an invoice with an initial cash payment of the whole
                        // amount. For example, 30000 paid gives OriginalAmount 30000 and
                        // InitialPaymentAmount 30000, while unpaid gives InitialPaymentAmount 0.
                        var createReq = new ReaderPaymentInvoiceCreateRequest
                        {
                            ReaderId = readerId,
                            PaymentTypeId = cardFeeType.Id,
                            PaymentTypeCode = "CARD_FEE",
                            OriginalAmount = feeAmount,
                            InitialPaymentAmount = paidStatus ? feeAmount : 0m,
                            InitialPaymentMethod = "CASH",
                            Note = invoiceNote
                        };
                        // Invoice creation, with its totals and status, is left to
                        // CreateInvoiceAsync, which is defined elsewhere.
                        await CreateInvoiceAsync(applicationId, createReq, actorId);
                    }
                }
                else
                {
                    // Đồng bộ hóa số tiền của hóa đơn hiện tại với số tiền mới nhất được cập nhật trong ResPartner
                    if (explicitFeeAmount.HasValue)
                    {
                        // Changes to an existing invoice happen only when the caller passed an
                        // explicit amount, so a profile-derived sync never alters an invoice. In
                        // this branch the paid flag is isPaid, or true when it is null. Paid with
                        // a balance left settles that whole balance in cash.
                        if (paidStatus && existingInvoice.OutstandingAmount > 0m)
                        {
                            // Chuyển từ Chưa thu -> Đã thu đầy đủ (Thanh toán tất toán số tiền còn nợ)
                            await MakePaymentAsync(applicationId, existingInvoice.Id, new ReaderInvoicePaymentRequest
                            {
                                Amount = existingInvoice.OutstandingAmount,
                                PaymentMethod = "CASH",
                                Note = "Tất toán phí tạo tài khoản từ hồ sơ bạn đọc"
                            }, actorId);
                        }
                        else if (!paidStatus && feeAmount > 0m && feeAmount < existingInvoice.OutstandingAmount)
                        {
                            // Thu một phần: thanh toán phần chênh lệch giữa số tiền còn nợ và mức phí mới
                            var excessRefund = existingInvoice.OutstandingAmount - feeAmount;
                            // Reached when unpaid with a new fee below the balance, and pays the
                            // difference. For example, an outstanding 30000 with a new fee of
                            // 20000 pays 10000, leaving the 20000 still owed.
                            await MakePaymentAsync(applicationId, existingInvoice.Id, new ReaderInvoicePaymentRequest
                            {
                                Amount = excessRefund,
                                PaymentMethod = "CASH",
                                Note = "Thanh toán một phần phí tạo tài khoản"
                            }, actorId);
                        }
                        else if (!paidStatus && feeAmount > 0m && existingInvoice.PaidAmount == 0m && existingInvoice.DiscountAmount == 0m)
                        {
                            // Cập nhật giá trị của khoản chưa thu khi chưa nhận bất kỳ khoản tiền hay chiết khấu nào
                            if (existingInvoice.OriginalAmount != feeAmount)
                            {
                                // Reached only when unpaid with a fee at or above the current
                                // balance and no payment or discount yet. It rewrites the three
                                // amounts to the new fee and resets the status to Pending, but
                                // only if the fee actually changed.
                                existingInvoice.OriginalAmount = feeAmount;
                                existingInvoice.TotalAmount = feeAmount;
                                existingInvoice.OutstandingAmount = feeAmount;
                                existingInvoice.Status = "Pending";
                                existingInvoice.LastModifiedOnDate = DateTime.UtcNow;
                                existingInvoice.LastModifiedBy = actorId;
                                await _db.SaveChangesAsync();
                            }
                        }
                    }
                }
            }
            catch
            {
                // Suppress exceptions to prevent core reader management operations from crashing if finance schema is incomplete
            }
        }

        /// <summary>
        /// Tự động quy tổng và đồng bộ trạng thái thanh toán của khoản phí thẻ ngược lại bản ghi hồ sơ bạn đọc (ResPartner MetadataContent).
        /// </summary>
        private async Task SyncCardFeeBackToResPartnerAsync(Guid applicationId, Guid readerId, Guid actorId)
        {
            // Returns without change when there is no profile service or either id is empty.
            if (_resPartnerService == null || applicationId == Guid.Empty || readerId == Guid.Empty) return;

            try
            {
                // Unlike the forward sync, this method doesn't create a missing CARD_FEE type; it
                // just stops.
                var cardFeeType = await _db.ReaderPaymentTypes.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && !x.IsDeleted && x.Code == "CARD_FEE");
                if (cardFeeType == null) return;

                var invoices = await _db.ReaderPaymentInvoices
                    .Where(x => x.ApplicationId == applicationId && x.ReaderId == readerId && x.PaymentTypeId == cardFeeType.Id && !x.IsDeleted && x.Status != "Cancelled")
                    .ToListAsync();

                // A reader with no live CARD_FEE invoice keeps its profile metadata as it is.
                if (invoices.Count == 0) return;

                // Balances are summed over all matching invoices, not just the newest. For
                // example, outstanding amounts of 10000 and 0 give 10000 and "unpaid".
                var totalOutstanding = invoices.Sum(x => x.OutstandingAmount);
                bool isFullyPaid = totalOutstanding <= 0m;
                var statusVal = isFullyPaid ? "paid" : "unpaid";
                var statusText = isFullyPaid ? "Đã thanh toán" : "Chưa thanh toán";

                // The fee written back is the remaining balance, not the invoice amount. A fully
                // paid reader therefore gets fee "0" and status "paid", which a later
                // profile-based sync reads as nothing owed.
                decimal totalFeeAmount = totalOutstanding;
                var feeStr = totalFeeAmount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

                // The profile is loaded fresh and changed in place, then saved whole through the
                // profile service below.
                var readerRecord = await _resPartnerService.FindAsync(applicationId, readerId);
                if (readerRecord == null) return;

                var entityRecord = readerRecord;
                if (entityRecord.MetadataContentObjs == null)
                {
                    // Starts an empty field list when the profile has none, so both fields can be
                    // added.
                    entityRecord.MetadataContentObjs = new List<MetaField>();
                }

                var feeField = entityRecord.MetadataContentObjs.FirstOrDefault(m => m.FieldName == "AccountCreationFee");
                if (feeField == null)
                {
                    // Each field stores a code value and a display text. For the fee both are the
                    // same string, while the status stores "paid"/"unpaid" with Vietnamese display
                    // text.
                    entityRecord.MetadataContentObjs.Add(new MetaField("AccountCreationFee", feeStr) { FieldValueTexts = feeStr });
                }
                else
                {
                    feeField.FieldValues = feeStr;
                    feeField.FieldValueTexts = feeStr;
                }

                var statusField = entityRecord.MetadataContentObjs.FirstOrDefault(m => m.FieldName == "AccountCreationFeeStatus");
                if (statusField == null)
                {
                    entityRecord.MetadataContentObjs.Add(new MetaField("AccountCreationFeeStatus", statusVal) { FieldValueTexts = statusText });
                }
                else
                {
                    statusField.FieldValues = statusVal;
                    statusField.FieldValueTexts = statusText;
                }

                // The save runs as the acting user in a RequestUser built for this application.
                await _resPartnerService.SaveAsync(applicationId, entityRecord, new RequestUser { UserId = actorId, ApplicationId = applicationId });
            }
            catch
            {
                // Suppress to ensure graceful module execution
            }
        }

        #region Core Helper Utilities

        /// <summary>
        /// Guard that throws ArgumentException naming applicationId when the id is empty.
        /// </summary>
        private static void ValidateApplication(Guid applicationId)
        {
            if (applicationId == Guid.Empty)
            {
                throw new ArgumentException("ApplicationId không được để trống.", nameof(applicationId));
            }
        }

        #endregion

        #region Summaries

        /// <summary>
        /// Lấy ra toàn bộ hồ sơ tài chính tổng quát và chi tiết hóa đơn của một bạn đọc.
        /// The same summary as GetFinancialSummaryAsync.
        /// </summary>
        public Task<ReaderFinancialSummaryResponse> GetReaderSummaryAsync(Guid applicationId, Guid readerId) =>
            GetFinancialSummaryAsync(applicationId, readerId);

        #endregion
    }
}
