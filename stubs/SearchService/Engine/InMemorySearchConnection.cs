// Stand-in for the Elasticsearch cluster behind the GALREVAN SearchService platform module (not the real one): the Elasticsearch.Net connection that hands NEST's requests to the in-memory engine.
using System.Text;
using Elasticsearch.Net;

namespace GALREVAN.SearchService.Engine;

/// <summary>
/// An Elasticsearch.Net <see cref="IConnection"/> that sends no HTTP: it reads the method, path, query
/// string and body of each request NEST makes and answers it from <see cref="InMemorySearchEngine"/>.
/// </summary>
public sealed class InMemorySearchConnection : IConnection
{
    private readonly InMemorySearchEngine _engine;

    public InMemorySearchConnection(InMemorySearchEngine engine) => _engine = engine;

    public TResponse Request<TResponse>(RequestData requestData) where TResponse : class, IElasticsearchResponse, new()
    {
        var (status, body) = Serve(requestData);
        return ResponseBuilder.ToResponse<TResponse>(requestData, null, status, null, Stream(requestData, body), "Elasticsearch", "application/json");
    }

    public async Task<TResponse> RequestAsync<TResponse>(RequestData requestData, CancellationToken cancellationToken)
        where TResponse : class, IElasticsearchResponse, new()
    {
        cancellationToken.ThrowIfCancellationRequested();
        var (status, body) = Serve(requestData);
        return await ResponseBuilder.ToResponseAsync<TResponse>(requestData, null, status, null, Stream(requestData, body), "Elasticsearch",
            "application/json", cancellationToken).ConfigureAwait(false);
    }

    private (int Status, string? Body) Serve(RequestData requestData)
    {
        var pathAndQuery = requestData.PathAndQuery ?? "";
        var mark = pathAndQuery.IndexOf('?');
        var path = mark < 0 ? pathAndQuery : pathAndQuery[..mark];
        var query = new Dictionary<string, string>(StringComparer.Ordinal);
        if (mark >= 0)
        {
            foreach (var pair in pathAndQuery[(mark + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                query[Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq])] = eq < 0 ? "true" : Uri.UnescapeDataString(pair[(eq + 1)..]);
            }
        }
        string? body = null;
        if (requestData.PostData != null)
        {
            using var buffer = new MemoryStream();
            requestData.PostData.Write(buffer, requestData.ConnectionSettings);
            body = InMemorySearchEngine.Text(buffer.ToArray());
        }
        requestData.MadeItToResponse = true;
        return _engine.Handle(requestData.Method.ToString(), path, query, body);
    }

    private static Stream Stream(RequestData requestData, string? body) =>
        requestData.MemoryStreamFactory.Create(body == null || requestData.Method == Elasticsearch.Net.HttpMethod.HEAD ? [] : Encoding.UTF8.GetBytes(body));

    public void Dispose()
    {
    }
}
