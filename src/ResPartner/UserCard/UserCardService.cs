/*
 * Manages library user cards, which are stored as partner records whose Type is "user-card" and
 * reached through the generic partner service. Listing goes through the search engine when
 * configuration enables it: hits are reloaded from the partner store by id. Otherwise, or when the
 * search returns null, listing queries the partner store directly. Saves and batch payments write
 * the record, then sync the account-creation fee invoice when a finance service was injected, then
 * run the after-save interceptors in ascending Order. Deletion checks every id before deleting and
 * then runs the after-delete interceptors. Single-card reads and saves fill blank response fields
 * from the linked identity user.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Extensions;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.ResContacts.Models;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Interceptors;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard
{
    /// <summary>
    /// Provides business logic for managing user cards within the library domain.
    /// </summary>
    public class UserCardService : IUserCardServices
    {
        /// <summary>
        /// Type value that marks a partner record as a user card; every read, delete and payment
        /// path rejects or skips records of any other type, and every save forces it.
        /// </summary>
        public const string USER_CARD = "user-card";
        private readonly IResPartnerService _resPartnerService;
        private readonly ISequenceService _sequenceService;
        private readonly ILibrarySearchService _searchService;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Hooks run after saves and deletes, sorted by their Order property on each call and
        /// awaited one after another.
        /// </summary>
        private readonly IEnumerable<IUserCardAfterSavedInterceptor> _afterSavedInterceptors;
        private readonly IEnumerable<IUserCardAfterDeletedInterceptor> _afterDeletedInterceptors;
        private readonly IUserService _userService;
        /// <summary>
        /// Optional dependency with a null default; when it is absent, no fee invoice is synced on
        /// save or payment.
        /// </summary>
        private readonly GALREVAN.SLibrary.Business.ReaderFinance.IReaderFinanceService _readerFinanceService;

        public UserCardService(
            IResPartnerService resPartnerService,
            ISequenceService sequenceService,
            ILibrarySearchService searchService,
            IConfiguration configuration,
            IEnumerable<IUserCardAfterSavedInterceptor> afterSavedInterceptors,
            IEnumerable<IUserCardAfterDeletedInterceptor> afterDeletedInterceptors,
            IUserService userService,
            GALREVAN.SLibrary.Business.ReaderFinance.IReaderFinanceService readerFinanceService = null)
        {
            _resPartnerService = resPartnerService;
            _sequenceService = sequenceService;
            _searchService = searchService;
            _configuration = configuration;
            _afterSavedInterceptors = afterSavedInterceptors;
            _afterDeletedInterceptors = afterDeletedInterceptors;
            _userService = userService;
            _readerFinanceService = readerFinanceService;
        }

        /// <summary>
        /// Filters user cards for the provided application using the supplied query model.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="queryModel">The query model containing filter options.</param>
        /// <returns>A paginated list of matching user cards.</returns>
        public async Task<Pagination<UserCardResponseModel>> FilterAsync(Guid appId, UserCardQueryModel queryModel)
        {
            // Without an explicit sort, results are ordered by createdOnDate, passed on with its
            // leading minus as the sort string; this mutates the caller's query model.
            if (string.IsNullOrWhiteSpace(queryModel.Sort))
            {
                queryModel.Sort = "-createdOnDate";
            }

            if (UseSearchEngine())
            {
                // Search path: ids come from the search index, but the returned cards are always
                // the stored partner records, not the indexed documents.
                var searchBuilderQuery = UserCardSearchQueryBuilder.Build(appId, queryModel);
                var searchResult = await _searchService.FilterAsync(searchBuilderQuery);
                if (searchResult != null)
                {
                    // Document ids that do not parse as Guids are dropped, and repeats are
                    // collapsed so each record is loaded once.
                    var ids = searchResult.Content
                        .Select(document => Guid.TryParse(document.Id, out var id) ? id : Guid.Empty)
                        .Where(id => id != Guid.Empty)
                        .Distinct()
                        .ToList();

                    var entities = await _resPartnerService.ListByIdsAsync(appId, ids);
                    // Records of other types are filtered out, so an indexed id that now points at
                    // a non-card record yields nothing.
                    var cardsById = entities.Where(card => card.Type == USER_CARD).ToDictionary(card => card.Id);

                    return new Pagination<UserCardResponseModel>
                    {
                        Content = searchResult.Content
                            .Select(document =>
                            {
                                // Output keeps the search engine's order, and documents with no
                                // matching card are removed. Content can therefore be shorter than
                                // the search counts, which are copied unchanged from the search
                                // result.
                                if (!Guid.TryParse(document.Id, out var id) || !cardsById.TryGetValue(id, out var card))
                                {
                                    return null;
                                }

                                return MapToResponse(card);
                            })
                            .Where(card => card != null)
                            .ToList(),
                        CurrentPage = searchResult.CurrentPage,
                        PageSize = searchResult.PageSize,
                        TotalPages = searchResult.TotalPages,
                        NumberOfRecords = searchResult.NumberOfRecords,
                        TotalRecords = searchResult.TotalRecords
                    };
                }
            }

            // Fallback path, also taken when the search service returns null; no linked-user
            // enrichment happens on either listing path.
            var customerQueryModel = BuildQuery(appId, queryModel);
            var pagination = await _resPartnerService.GetAllAsync(appId, customerQueryModel);

            return new Pagination<UserCardResponseModel>
            {
                Content = pagination.Content.Select(MapToResponse).ToList(),
                CurrentPage = pagination.CurrentPage,
                PageSize = pagination.PageSize,
                TotalPages = pagination.TotalPages,
                NumberOfRecords = pagination.NumberOfRecords,
                TotalRecords = pagination.TotalRecords
            };
        }

        /// <summary>
        /// Either configuration flag set to true turns the search path on; a missing key reads as
        /// false.
        /// </summary>
        private bool UseSearchEngine()
        {
            return _configuration.GetValue<bool>("UseSearchEngine")
                || _configuration.GetValue<bool>("UseSearchEngineTrue");
        }

        private ResPartnerQueryModel BuildQuery(Guid appId, UserCardQueryModel queryModel)
        {
            // Writes the application id and the card type into the caller's own query model and
            // returns that same object as a partner query. This limits the partner store to this
            // application's user cards.
            queryModel.ApplicationId = appId;
            queryModel.Type = USER_CARD;
            return queryModel;
        }

        /// <summary>
        /// Retrieves a user card by its identifier.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="id">The user card identifier.</param>
        /// <returns>The user card details.</returns>
        public async Task<UserCardResponseModel> GetByIdAsync(Guid appId, Guid id)
        {
            // A missing record and a record of another type both raise the same generic
            // "ResPartnerNotFound" exception.
            var respartner = await _resPartnerService.FindAsync(appId, id);
            if (respartner == null || respartner.Type != USER_CARD)
            {
                throw new Exception("ResPartnerNotFound");
            }

            var response = MapToResponse(respartner);
            // Enrichment runs after mapping, so stored values win and only blank fields take the
            // linked user's data.
            await EnrichUserDataAsync(appId, response);
            return response;
        }

        /// <summary>
        /// Creates or updates a user card using the supplied request payload.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="model">The user card payload.</param>
        /// <param name="actor">The actor performing the request.</param>
        /// <returns>The saved user card.</returns>
        public async Task<UserCardResponseModel> SaveAsync(Guid appId, UserCardRequestModel model, RequestUser actor)
        {
            // Fetch existing user card for metadata preservation
            ResPartnerEntity existingCard = null;
            // With an id, the existing record is loaded so that fields the client omits can be
            // carried over. If no record has that id, the save goes ahead with the supplied id.
            if (model.Id.HasValue)
            {
                existingCard = await _resPartnerService.FindAsync(appId, model.Id.Value);

                // Guard: prevent changing type of existing card
                if (existingCard != null && existingCard.Type != USER_CARD)
                {
                    // Stops an update from turning another kind of partner record into a user
                    // card.
                    throw new InvalidOperationException("The supplied record is not a user card.");
                }
            }

            // Normalize metadata before mapping
            model.NormalizeDetailMetadata();

            var entity = AutoMapperUtils.AutoMap<UserCardRequestModel, ResPartnerEntity>(model);
            // Id precedence: the existing record's id, then the id in the request, then a new Guid
            // for a create.
            entity.Id = existingCard?.Id ?? model.Id ?? Guid.NewGuid();
            entity.ApplicationId = appId;
            entity.Type = USER_CARD;

            // Email is set explicitly only when the request holds a non-blank value.
            if (!string.IsNullOrWhiteSpace(model.Email))
            {
                entity.Email = model.Email;
            }

            // A request without UserId keeps the existing card's link to an identity user instead
            // of clearing it.
            if (model.UserId.HasValue)
            {
                entity.UserId = model.UserId.Value;
            }
            else if (existingCard != null && existingCard.UserId.HasValue)
            {
                entity.UserId = existingCard.UserId.Value;
            }

            // Preserve existing metadata fields when not sent by the client
            if (model.Birthday.HasValue)
            {
                // Birthday is stored in metadata as an ISO date, so for example 5 March 1990
                // becomes "1990-03-05".
                if (entity.MetadataContentObjs == null)
                {
                    entity.MetadataContentObjs = new List<MetaField>();
                }
                entity.MetadataContentObjs.SetMetaFieldValue("Birthday", model.Birthday.Value.ToString("yyyy-MM-dd"));
            }
            else if (existingCard?.MetadataContentObjs != null)
            {
                // Without a birthday in the request, the stored one is copied only when the mapped
                // metadata has no Birthday value of its own.
                var existingBirthday = existingCard.MetadataContentObjs.GetMetaFieldValue("Birthday");
                if (!string.IsNullOrWhiteSpace(existingBirthday)
                    && string.IsNullOrWhiteSpace(entity.MetadataContentObjs?.GetMetaFieldValue("Birthday")))
                {
                    if (entity.MetadataContentObjs == null)
                    {
                        entity.MetadataContentObjs = new List<MetaField>();
                    }
                    entity.MetadataContentObjs.SetMetaFieldValue("Birthday", existingBirthday);
                }
            }

            // Gender has no request property here, so the stored value is carried over whenever
            // the mapped metadata leaves it blank.
            if (existingCard?.MetadataContentObjs != null)
            {
                var existingGender = existingCard.MetadataContentObjs.GetMetaFieldValue("Gender");
                if (!string.IsNullOrWhiteSpace(existingGender)
                    && string.IsNullOrWhiteSpace(entity.MetadataContentObjs?.GetMetaFieldValue("Gender")))
                {
                    if (entity.MetadataContentObjs == null)
                    {
                        entity.MetadataContentObjs = new List<MetaField>();
                    }
                    entity.MetadataContentObjs.SetMetaFieldValue("Gender", existingGender);
                }
            }

            // Fee sync and interceptors below use the record as returned by this save, not the
            // request model.
            var saved = await _resPartnerService.SaveAsync(appId, entity, actor);

            if (_readerFinanceService != null)
            {
                var feeValue = saved.MetadataContentObjs?.GetMetaFieldValue("AccountCreationFee");
                // An absent or unparsable fee leaves feeAmount at 0.
                decimal.TryParse(feeValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var feeAmount);
                var statusRaw = saved.MetadataContentObjs?.GetMetaFieldValue("AccountCreationFeeStatus");
                // A status of "unpaid" in any letter case always means not paid; otherwise the fee
                // counts as paid only when it is zero or less. For example, a fee of 50 with no
                // status gives unpaid, and a fee of 0 with no status gives paid.
                var isPaid = string.Equals(statusRaw, "unpaid", StringComparison.OrdinalIgnoreCase) ? false : feeAmount <= 0;
                await _readerFinanceService.SyncAccountCreationFeeInvoiceAsync(
                    appId,
                    saved.Id,
                    explicitFeeAmount: feeAmount,
                    isPaid: isPaid,
                    actorId: actor.UserId);
            }

            // Interceptors run after the record is already saved, so an exception here leaves the
            // save in place and skips any later interceptors.
            foreach (var interceptor in _afterSavedInterceptors.OrderBy(interceptor => interceptor.Order))
            {
                await interceptor.Intercept(appId, new[] { saved }, actor);
            }

            var response = MapToResponse(saved);
            await EnrichUserDataAsync(appId, response);

            return response;
        }

        /// <summary>
        /// Looks up the linked IdmUser to populate read-only account information fields.
        /// </summary>
        private async Task EnrichUserDataAsync(Guid appId, UserCardResponseModel response)
        {
            // Cards with no linked user, or linked to Guid.Empty, are returned as mapped.
            if (!response.UserId.HasValue || response.UserId.Value == Guid.Empty)
            {
                return;
            }

            try
            {
                // User is always replaced with the identity user's id, name and user name, while
                // account name, email and phone are filled only when blank.
                var user = await _userService.FindAsync(appId, response.UserId.Value);
                if (user != null)
                {
                    if (string.IsNullOrWhiteSpace(response.AccountUserName))
                    {
                        response.AccountUserName = user.UserName;
                    }
                    response.User = new ObjectT
                    {
                        Id = user.Id,
                        Name = user.Name,
                        Code = user.UserName
                    };
                    if (string.IsNullOrWhiteSpace(response.Email))
                    {
                        response.Email = user.Email;
                    }
                    if (string.IsNullOrWhiteSpace(response.PhoneNumber))
                    {
                        response.PhoneNumber = user.PhoneNumber;
                    }
                    // Populate Birthday from user profile JSON if ResPartner has none
                    if (!response.Birthday.HasValue && !string.IsNullOrWhiteSpace(user.UserProfile))
                    {
                        try
                        {
                            // The birthday is read from the profile JSON under these four property
                            // names, tried in order; the first one present is used even if its
                            // value does not parse as a date.
                            using var profileJson = System.Text.Json.JsonDocument.Parse(user.UserProfile);
                            var root = profileJson.RootElement;
                            if (root.TryGetProperty("birthdate", out var birthdateElement)
                                || root.TryGetProperty("Birthdate", out birthdateElement)
                                || root.TryGetProperty("birthday", out birthdateElement)
                                || root.TryGetProperty("Birthday", out birthdateElement))
                            {
                                // A non-string property makes GetString throw, and that exception
                                // is swallowed by the catch below together with invalid JSON.
                                if (DateTime.TryParse(birthdateElement.GetString(), out var birthday))
                                {
                                    // The parsed date is written both to Birthday and to metadata,
                                    // so the two agree in the response, though nothing is saved.
                                    response.Birthday = birthday;
                                    response.MetadataContentObjs ??= new List<MetaField>();
                                    response.MetadataContentObjs.SetMetaFieldValue("Birthday", birthday.ToString("yyyy-MM-dd"));
                                }
                            }
                        }
                        catch
                        {
                            // Ignore invalid JSON or missing birthday
                        }
                    }
                }
            }
            catch
            {
                // If lookup fails, leave response unchanged so the caller still sees stored data
            }
        }

        /// <summary>
        /// Deletes the supplied user card identifiers and triggers registered interceptors.
        /// </summary>
        /// <param name="appId">The application identifier.</param>
        /// <param name="ids">The user card identifiers.</param>
        /// <param name="actor">The actor performing the request.</param>
        /// <returns>The deleted user cards.</returns>
        public async Task<IEnumerable<UserCardResponseModel>> DeleteAsync(Guid appId, IEnumerable<Guid> ids, RequestUser actor)
        {
            // Every id is checked before anything is deleted, so one missing or non-card id throws
            // and deletes none of the batch.
            var userCardIds = new List<Guid>();
            // Duplicate ids are collapsed, so each record is looked up and deleted once.
            foreach (var id in ids.Distinct())
            {
                var respartner = await _resPartnerService.FindAsync(appId, id);
                if (respartner == null || respartner.Type != USER_CARD)
                {
                    throw new Exception("ResPartnerNotFound");
                }

                userCardIds.Add(id);
            }

            // Interceptors and the response both use the records returned by the partner delete.
            var deleted = await _resPartnerService.DeleteAsync(appId, userCardIds.ToArray(), actor);
            var deletedCards = deleted.ToList();

            foreach (var interceptor in _afterDeletedInterceptors.OrderBy(interceptor => interceptor.Order))
            {
                await interceptor.Intercept(appId, deletedCards, actor);
            }

            return deletedCards.Select(MapToResponse).ToList();
        }

        /// <summary>
        /// Records partial or full payments for multiple user cards in a single batch.
        /// </summary>
        public async Task<IEnumerable<UserCardResponseModel>> BatchPayDebtAsync(Guid appId, UserCardBatchPaymentRequestModel model, RequestUser actor)
        {
            // A null model, null items or an empty item list returns an empty result without
            // touching the store.
            if (model?.Items == null || !model.Items.Any())
            {
                return Enumerable.Empty<UserCardResponseModel>();
            }

            var results = new List<UserCardResponseModel>();
            var savedEntities = new List<ResPartnerEntity>();
            foreach (var item in model.Items)
            {
                // Items with an empty id, a missing record or a non-card record are skipped
                // silently, so the result can hold fewer cards than the request.
                if (item.Id == Guid.Empty)
                {
                    continue;
                }

                var entity = await _resPartnerService.FindAsync(appId, item.Id);
                if (entity == null || entity.Type != USER_CARD)
                {
                    continue;
                }

                if (entity.MetadataContentObjs == null)
                {
                    entity.MetadataContentObjs = new List<MetaField>();
                }

                // The stored fee is treated as the current outstanding debt; an absent or
                // unparsable value counts as 0.
                var feeValue = entity.MetadataContentObjs.GetMetaFieldValue("AccountCreationFee");
                decimal.TryParse(feeValue, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var feeAmount);

                var paymentAmount = item.PaymentAmount;
                // Remaining debt never goes below zero. For example, a fee of 150 and a payment of
                // 100 leave 50 and status "unpaid", and a payment of 120 against 100 leaves 0 and
                // "paid".
                var remaining = Math.Max(0m, feeAmount - paymentAmount);
                var isPaid = remaining <= 0m;
                var feeStatus = isPaid ? "paid" : "unpaid";
                // Display labels saved as FieldValueTexts beside the machine status; the
                // Vietnamese texts mean paid and unpaid.
                var feeStatusLabel = isPaid ? "Đã thanh toán" : "Chưa thanh toán";
                // Up to two decimals with no trailing zeros and an invariant dot, so 12.50 is
                // written as "12.5" and 0 as "0".
                var remainingStr = remaining.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

                // Update or add AccountCreationFee as remaining debt
                var feeField = entity.MetadataContentObjs.FirstOrDefault(m => m.FieldName == "AccountCreationFee");
                if (feeField == null)
                {
                    entity.MetadataContentObjs.Add(new MetaField("AccountCreationFee", remainingStr) { FieldValueTexts = remainingStr });
                }
                else
                {
                    feeField.FieldValues = remainingStr;
                    feeField.FieldValueTexts = remainingStr;
                }

                // Update or add AccountCreationFeeStatus
                var statusField = entity.MetadataContentObjs.FirstOrDefault(m => m.FieldName == "AccountCreationFeeStatus");
                if (statusField == null)
                {
                    entity.MetadataContentObjs.Add(new MetaField("AccountCreationFeeStatus", feeStatus) { FieldValueTexts = feeStatusLabel });
                }
                else
                {
                    statusField.FieldValues = feeStatus;
                    statusField.FieldValueTexts = feeStatusLabel;
                }

                // Each card is saved on its own; if a later item throws, earlier cards stay saved
                // and no interceptor runs.
                var saved = await _resPartnerService.SaveAsync(appId, entity, actor);

                if (_readerFinanceService != null)
                {
                    // The invoice is synced with the remaining amount, not the original fee.
                    await _readerFinanceService.SyncAccountCreationFeeInvoiceAsync(
                        appId,
                        saved.Id,
                        explicitFeeAmount: remaining,
                        isPaid: isPaid,
                        actorId: actor.UserId);
                }

                savedEntities.Add(saved);
                var response = MapToResponse(saved);
                results.Add(response);
            }

            // Interceptors run once for the whole batch, and only when at least one card was
            // saved.
            if (savedEntities.Any())
            {
                foreach (var interceptor in _afterSavedInterceptors.OrderBy(interceptor => interceptor.Order))
                {
                    await interceptor.Intercept(appId, savedEntities, actor);
                }
            }

            return results;
        }

        /// <summary>
        /// Email falls back to the metadata Email field, and metadata is never null in the
        /// response. Birthday is not set here; only enrichment assigns it.
        /// </summary>
        private static UserCardResponseModel MapToResponse(ResPartnerEntity respartner)
        {
            var response = new UserCardResponseModel
            {
                Id = respartner.Id,
                Code = respartner.Code,
                Name = respartner.Name,
                UserId = respartner.UserId,
                Email = respartner.Email ?? respartner.MetadataContentObjs?.GetMetaFieldValue("Email"),
                ImageUrl = respartner.ImageUrl,
                Description = respartner.Description,
                Street = respartner.Street,
                Street2 = respartner.Street2,
                PhoneNumber = respartner.PhoneNumber,
                Date = respartner.Date,
                CreatedOnDate = respartner.CreatedOnDate,
                MetadataContentObjs = respartner.MetadataContentObjs ?? new List<MetaField>()
            };

            return response;
        }
    }
}
