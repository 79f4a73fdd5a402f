/*
 * Manages catalog search profiles for an application, stored as the fields of the metaclass with
 * code marc21-mapping. ListAsync reads that metaclass, keeps searchable named fields and caches
 * the sorted result per application. SaveAsync and DeleteAsync edit the field list and persist the
 * whole metaclass through IMetaClassService. They then drop the cached list and enqueue a Hangfire
 * reindex job, so the next ListAsync rebuilds from stored data.
 */
using Hangfire;
using Microsoft.Extensions.Caching.Memory;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Business;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Interceptors;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord;

public sealed class FilenetRecordSearchProfileService : IFilenetRecordSearchProfileService
{
    public const string MarcMappingCode = "marc21-mapping";
    private readonly IMetaClassService _metaClassService;
    private readonly IMemoryCache _cache;

    public FilenetRecordSearchProfileService(IMetaClassService metaClassService, IMemoryCache cache)
    {
        _metaClassService = metaClassService;
        _cache = cache;
    }

    public async Task<IReadOnlyCollection<FilenetRecordSearchProfileResponseModel>> ListAsync(Guid applicationId)
    {
        var cacheKey = GetCacheKey(applicationId);
        // A hit returns the list stored by an earlier call without contacting the metaclass
        // service.
        if (_cache.TryGetValue(cacheKey, out IReadOnlyCollection<FilenetRecordSearchProfileResponseModel>? cached))
        {
            return cached!;
        }

        var metaClass = await _metaClassService.FindByCodeAsync(applicationId, MarcMappingCode)
                        ?? throw new KeyNotFoundException("MetaClass 'marc21-mapping' was not found.");

        // Fields with AllowSearch false or a blank FieldName are left out; Code is the upper-cased
        // FieldName, so a field named title becomes profile TITLE, and ties on SortOrder are
        // broken by that Code.
        var profiles = (metaClass.MetaFields ?? new List<MetaField>())
            .Where(field => field.AllowSearch)
            .Where(field => !string.IsNullOrWhiteSpace(field.FieldName))
            .Select(field => new FilenetRecordSearchProfileResponseModel
            {
                Code = field.FieldName!.ToUpperInvariant(),
                FieldName = field.FieldName!,
                DisplayName = field.DisplayName,
                SortOrder = field.SortOrder
            })
            .OrderBy(profile => profile.SortOrder)
            .ThenBy(profile => profile.Code)
            .ToList();

        // Ten-minute absolute lifetime; saves and deletes remove the entry sooner through
        // InvalidateAndReindex.
        _cache.Set(cacheKey, profiles, TimeSpan.FromMinutes(10));
        return profiles;
    }

    public async Task<FilenetRecordSearchProfileResponseModel> SaveAsync(
        Guid applicationId,
        string profileCode,
        FilenetRecordSearchProfileRequestModel model)
    {
        if (string.IsNullOrWhiteSpace(model.FieldName))
        {
            throw new ArgumentException("FieldName is required.", nameof(model));
        }

        var metaClass = await _metaClassService.FindByCodeAsync(applicationId, MarcMappingCode)
                        ?? throw new KeyNotFoundException("MetaClass 'marc21-mapping' was not found.");
        // The lookup key is profileCode, or FieldName when it is null, trimmed and compared
        // ignoring case; since FieldName is assigned afterwards, finding TITLE with a new
        // FieldName renames that field.
        var normalizedCode = (profileCode ?? model.FieldName).Trim();
        var field = (metaClass.MetaFields ?? new List<MetaField>())
            .FirstOrDefault(item => string.Equals(item.FieldName, normalizedCode, StringComparison.OrdinalIgnoreCase));

        // No match means an insert: the new field is appended, creating the list when it is null.
        if (field == null)
        {
            field = new MetaField(model.FieldName.Trim());
            metaClass.MetaFields ??= new List<MetaField>();
            metaClass.MetaFields.Add(field);
        }

        field.FieldName = model.FieldName.Trim();
        field.DisplayName = model.DisplayName?.Trim();
        field.AllowSearch = model.AllowSearch;
        field.SortOrder = model.SortOrder;
        // MarcFields replaces the previous values entirely; blanks are dropped, duplicates are
        // removed ignoring case, and every kept value gets a fresh Guid key on each save.
        field.FieldSelectionValues = model.MarcFields
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(value => new MetaKeyValue
            {
                Key = Guid.NewGuid().ToString(),
                Value = value.Trim()
            })
            .ToList();

        // Persisting first means a failed save throws before the cache is cleared or a reindex is
        // queued.
        await _metaClassService.SaveAsync(applicationId, metaClass);
        InvalidateAndReindex(applicationId);

        return new FilenetRecordSearchProfileResponseModel
        {
            Code = field.FieldName.ToUpperInvariant(),
            FieldName = field.FieldName!,
            DisplayName = field.DisplayName,
            SortOrder = field.SortOrder
        };
    }

    public async Task DeleteAsync(Guid applicationId, string profileCode)
    {
        var metaClass = await _metaClassService.FindByCodeAsync(applicationId, MarcMappingCode)
                        ?? throw new KeyNotFoundException("MetaClass 'marc21-mapping' was not found.");
        // profileCode is compared ignoring case but, unlike SaveAsync, without trimming.
        var field = (metaClass.MetaFields ?? new List<MetaField>())
            .FirstOrDefault(item => string.Equals(item.FieldName, profileCode, StringComparison.OrdinalIgnoreCase));

        if (field == null)
        {
            throw new KeyNotFoundException("Catalog search profile was not found.");
        }

        // A match can only come from a non-null MetaFields, so the null-forgiving operator holds
        // here.
        metaClass.MetaFields!.Remove(field);
        await _metaClassService.SaveAsync(applicationId, metaClass);
        InvalidateAndReindex(applicationId);
    }

    private void InvalidateAndReindex(Guid applicationId)
    {
        _cache.Remove(GetCacheKey(applicationId));
        // The reindex runs later in a Hangfire worker; this method returns once the job is
        // enqueued.
        BackgroundJob.Enqueue<FilenetRecordSearchIndexJob>(job => job.ReindexAsync(applicationId, 1));
    }

    private static string GetCacheKey(Guid applicationId) => $"slibrary:catalog-search-profiles:{applicationId:N}";
}
