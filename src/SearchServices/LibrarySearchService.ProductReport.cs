/*
 * Streams the ids of variant documents that match an application's filters, in batches, through an
 * Elasticsearch scroll. The first search opens the scroll. Each loop pass yields one page's
 * distinct ids, then fetches the next page with the latest scroll id. Any page failure throws
 * InvalidOperationException. The finally block clears the scroll when the stream ends, fails or is
 * disposed early.
 */
using Microsoft.Extensions.Logging;
using Nest;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;

namespace GALREVAN.SLibrary.Business.SearchServices;

public partial class LibrarySearchService : GALREVAN.SearchService.Business.ESSearchService, ILibrarySearchService
{
    /// <summary>
    /// Each yielded batch holds at most 1000 ids, one page. A hit id that is not a Guid makes
    /// Guid.Parse throw FormatException.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyList<Guid>> LoadActiveVariantIdsForProductReport(
        Guid applicationId,
        QueryFilter filters
    )
    {
        var searchSettings =
            _searchSettingResolver.GetSetting(applicationId.ToString())
            ?? throw new InvalidOperationException("VariantSearchUnavailable");
        var client = await BuildClient(searchSettings, "variant");
        string? scrollId = null;
        try
        {
            var response = await client.SearchAsync<SearchDocumentResponseModel>(
                new SearchRequest(_elasticClientBuilder.BuildIndexName(searchSettings, "variant"))
                {
                    Size = 1000,
                    Scroll = "2m",
                    Query = BuildQueryContainer(
                        new LibrarySearchDocumentQueryModel
                        {
                            ApplicationId = applicationId,
                            ObjectType = "variant",
                            Filters = filters,
                        }
                    ),
                    Sort = new List<ISort>
                    {
                        new FieldSort { Field = "_doc", Order = SortOrder.Ascending },
                    },
                }
            );
            while (true)
            {
                // Keeps the last non-null scroll id, so a reply without one can still be scrolled
                // and cleared.
                scrollId = response.ScrollId ?? scrollId;
                // An invalid, timed-out or partly failed page aborts the stream rather than
                // yielding an incomplete id set.
                if (!response.IsValid || response.TimedOut || response.Shards?.Failed > 0)
                {
                    throw new InvalidOperationException("VariantSearchUnavailable");
                }
                // An empty page marks the end of the scroll, so a query with no matches yields
                // nothing.
                if (response.Hits.Count == 0)
                {
                    break;
                }
                if (string.IsNullOrEmpty(scrollId))
                {
                    throw new InvalidOperationException("VariantSearchUnavailable");
                }
                yield return response
                    .Hits.Select(hit => Guid.Parse(hit.Id))
                    .Distinct()
                    .ToArray();
                // The two-minute keep-alive runs between requests, so a consumer that holds a
                // batch longer can let the scroll expire.
                response = await client.ScrollAsync<SearchDocumentResponseModel>("2m", scrollId);
            }
        }
        finally
        {
            if (!string.IsNullOrEmpty(scrollId))
            {
                // A clear failure is only logged, so it cannot replace an exception already
                // leaving the try block.
                try
                {
                    await client.ClearScrollAsync(new ClearScrollRequest(scrollId));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(
                        ex,
                        "Could not clear variant report scroll"
                    );
                }
            }
        }
    }
}
