using Nest;

namespace GALREVAN.SLibrary.Business.SearchServices;

/// <summary>
/// Source selectors for search requests.
/// </summary>
public static class SearchSourceDescriptorExtensions
{
    /// <summary>Returns every field of the stored document.</summary>
    public static ISourceFilter IncludeAll<T>(SourceFilterDescriptor<T> source) where T : class => source.IncludeAll();
}
