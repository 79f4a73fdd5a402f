// Stand-in for the GALREVAN SearchService platform module (not the real one): converters between objects and search documents, and the service that indexes objects through them.
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SearchService.Business
{
    /// <summary>Turns an object into its search document and back.</summary>
    public interface ISearchDocumentConverter<T>
    {
        Task<SearchDocumentResponseModel> ConvertFromObject(T obj);
        Task<T> ConvertToObject(SearchDocumentResponseModel document);
    }

    /// <summary>Indexes objects of one type: converted by the registered ISearchDocumentConverter, written by ISearchService.</summary>
    public interface ISearchObjectService<T>
    {
        Task<IEnumerable<string>> IndexAsync(Guid applicationId, T obj);
        Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<T> objs);
    }

    public class SearchObjectService<T> : ISearchObjectService<T>
    {
        private readonly ISearchDocumentConverter<T> _converter;
        private readonly ISearchService _searchService;
        private readonly ILogger<SearchObjectService<T>> _logger;

        public SearchObjectService(ISearchDocumentConverter<T> converter, ISearchService searchService, ILogger<SearchObjectService<T>> logger)
        {
            _converter = converter;
            _searchService = searchService;
            _logger = logger;
        }

        public Task<IEnumerable<string>> IndexAsync(Guid applicationId, T obj) => IndexAsync(applicationId, [obj]);

        /// <summary>Null objects are passed over; the documents carry the application id given.</summary>
        public async Task<IEnumerable<string>> IndexAsync(Guid applicationId, IEnumerable<T> objs)
        {
            var documents = new List<SearchDocumentResponseModel>();
            foreach (var obj in objs.Where(o => o != null))
            {
                var document = await _converter.ConvertFromObject(obj);
                document.ApplicationId = applicationId.ToString();
                documents.Add(document);
            }
            if (documents.Count == 0) return [];
            var ids = (await _searchService.IndexAsync(documents)).ToList();
            _logger.LogInformation("Indexed {Count} {Type} document(s) for application {ApplicationId}", ids.Count, typeof(T).Name, applicationId);
            return ids;
        }
    }
}
