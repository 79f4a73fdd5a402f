using GALREVAN.BaseCategory.DB;
using GALREVAN.Framework.Entities.Assets.Categories;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Search;

/// <summary>
/// Calls and data the search, dashboard, statistics and feedback tests share. The search engine
/// stand-in is one a process, so each test works in an application of its own.
/// </summary>
internal static class SearchHelpers
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HostFixture, Task<HttpClient>> Clients = new();

    /// <summary>POST /api/{service}/{method} as the host's administrator (signed in once a host).</summary>
    public static async Task<(int Status, JToken? Body)> AdminCallAsync(this HostFixture host, string service, string method, object body) =>
        await host.CallAsync(service, method, body, await Clients.GetValue(host, h => h.ClientForAsync()));

    /// <summary>POST /api/{service}/{method} as the administrator; asserts a 200 and gives the answer.</summary>
    public static async Task<JToken> OkAsync(this HostFixture host, string service, string method, object body) =>
        await host.OkAsync(await Clients.GetValue(host, h => h.ClientForAsync()), service, method, body);

    /// <summary>ILibrarySearchService.FilterAsync(LibrarySearchDocumentQueryModel) through the host.</summary>
    public static Task<JToken> SearchAsync(this HostFixture host, object model) =>
        host.OkAsync("ILibrarySearchService", "Filter", new { model });

    /// <summary>The codes of a page of search documents.</summary>
    public static List<string> Codes(JToken page) =>
        page["Content"]!.Select(d => d["Code"]!.ToString()).OrderBy(c => c, StringComparer.Ordinal).ToList();

    /// <summary>Documents indexed through the platform's ISearchService, as the host joins it (the library search).</summary>
    public static async Task IndexAsync(this HostFixture host, params SearchDocumentResponseModel[] documents)
    {
        using var scope = host.Scope();
        await scope.ServiceProvider.GetRequiredService<ISearchService>().IndexAsync(documents);
    }

    /// <summary>A search document of an application and type (also its Type addition property, as node documents have), its other properties as given.</summary>
    public static SearchDocumentResponseModel Document(Guid applicationId, string objectType, string code, string? title = null,
        Dictionary<string, object>? properties = null, Dictionary<string, object>? metadata = null)
    {
        properties ??= new Dictionary<string, object>();
        properties.TryAdd("Type", objectType);
        return new SearchDocumentResponseModel
        {
            Id = Guid.NewGuid().ToString(),
            ApplicationId = applicationId.ToString(),
            ObjectType = objectType,
            Code = code,
            Title = title ?? code,
            SearchKeyword = $"{code} {title}",
            AdditionProperties = properties,
            Metadata = metadata ?? new Dictionary<string, object>()
        };
    }

    /// <summary>A category of the platform's BaseCategory data (e.g. a reader type).</summary>
    public static async Task<Guid> CategoryAsync(this HostFixture host, Guid applicationId, string type, string code)
    {
        using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<BaseCategoryDbContext>();
        var category = new BaseCategoryEntity { Id = Guid.NewGuid(), ApplicationId = applicationId, Type = type, Code = code, Name = code };
        db.BaseCategories.Add(category);
        await db.SaveChangesAsync();
        return category.Id;
    }

    /// <summary>The first day of the current month in the library's time zone, as the dashboard takes it.</summary>
    public static DateTime CurrentMonth()
    {
        var now = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Ho_Chi_Minh"));
        return new DateTime(now.Year, now.Month, 1);
    }
}
