/*
 * Per request, the route's service name is looked up in a map built once from the service
 * collection, the caller becomes a RequestUser or is refused, and the body is parsed once into a
 * JObject. Every same-named method of the service type and its interfaces is then tried as a
 * binding target. The best-binding form is invoked on the instance resolved from the request
 * scope, its Task or async stream is awaited down to a plain value, and WriteAsync sends it.
 * Binding and writing share the static JsonSettings, so both handle JSON the same way.
 */
using System.Reflection;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Host;

/// <summary>
/// Does what the platform's controllers do: POST /api/{service}/{method} resolves the registered
/// service by its interface's name, binds the method's parameters by name from the JSON body,
/// awaits the call and writes its result as JSON (a stream as the list of what it yields); an
/// exception becomes a 400 with its message.
/// A RequestUser parameter is the signed-in user (from the token's claims); every service but the
/// sign-in (SignInManager) needs a signed-in user.
/// </summary>
public sealed class ApiDispatcher
{
    /// <summary>
    /// Shared by ToObject and WriteAsync; ignoring reference loops lets object graphs with
    /// back-references serialize instead of throwing.
    /// </summary>
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        NullValueHandling = NullValueHandling.Include,
        Converters = { new JsonElementConverter() },
    };

    /// <summary>Models with System.Text.Json extension data ([JsonExtensionData]) bind with System.Text.Json, as the platform's controllers bind them.</summary>
    private static readonly System.Text.Json.JsonSerializerOptions StjOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Route name to registered service type, compared without regard to case.
    /// </summary>
    private readonly Dictionary<string, Type> _services;

    /// <summary>
    /// Reads the collection as it stands when constructed, so a registration added afterwards is
    /// not in the map; within a name group the last interface registration wins, else the last
    /// registration of any kind.
    /// </summary>
    public ApiDispatcher(IServiceCollection services)
    {
        // Services are named by their interface; a class registered as itself (SignInManager,
        // LibraryReturnService …) by its class name, unless an interface has that name.
        _services = services
            .Where(d => !d.ServiceType.IsGenericTypeDefinition && d.ServiceType.Namespace?.StartsWith("GALREVAN") == true)
            .GroupBy(d => d.ServiceType.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (g.LastOrDefault(d => d.ServiceType.IsInterface) ?? g.Last()).ServiceType, StringComparer.OrdinalIgnoreCase);
    }

    private static readonly HashSet<string> AnonymousServices = new(StringComparer.OrdinalIgnoreCase) { "SignInManager" };

    public async Task InvokeAsync(HttpContext context, string service, string method)
    {
        try
        {
            // Tries the name as given, then with "I" in front, so "/api/BookService/..." also
            // finds an IBookService registration.
            if (!_services.TryGetValue(service, out var serviceType) && !_services.TryGetValue("I" + service, out serviceType))
            {
                await WriteAsync(context, StatusCodes.Status404NotFound, new { message = $"Unknown service '{service}'." });
                return;
            }
            // A user is built only when authentication succeeded; otherwise it stays null.
            var user = context.User.Identity?.IsAuthenticated == true
                ? context.RequestServices.GetRequiredService<IUserClaimsProvider>().GetRequestUserInfo(context)
                : null;
            // Checks the resolved type's name, not the route segment.
            if (user == null && !AnonymousServices.Contains(serviceType.Name))
            {
                await WriteAsync(context, StatusCodes.Status401Unauthorized, new { message = "Sign in first." });
                return;
            }
            // A blank body becomes an empty object, so forms whose parameters are all optional
            // still bind; a body that is not a JSON object makes JObject.Parse throw, which ends
            // in a 400.
            JObject body;
            using (var reader = new StreamReader(context.Request.Body))
            {
                var text = await reader.ReadToEndAsync();
                body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
            // A method declared on both the type and one of its interfaces appears once for each.
            var candidates = serviceType.GetInterfaces().Prepend(serviceType)
                .SelectMany(t => t.GetMethods())
                .Where(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(m.Name, method + "Async", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Keeps the forms that bind, prefers the one that uses the most body properties, and
            // on a tie the fewest parameters. For example, with body {"id":1}, Get(id) and Get(id,
            // flag = false) each use one property, and Get(id) wins with 1 parameter against 2.
            var chosen = candidates
                .Select(m => (Method: m, Args: TryBind(context, m, body, user)))
                .Where(x => x.Args != null)
                .OrderByDescending(x => x.Method.GetParameters().Count(p => Find(body, p.Name!) != null))
                .ThenBy(x => x.Method.GetParameters().Length)
                .FirstOrDefault();
            if (chosen.Method == null)
            {
                await WriteAsync(context, candidates.Count == 0 ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest,
                    new { message = candidates.Count == 0 ? $"Unknown method '{method}' of {serviceType.Name}." : $"The body does not bind to any form of {serviceType.Name}.{method}." });
                return;
            }
            var instance = context.RequestServices.GetRequiredService(serviceType);
            var result = chosen.Method.Invoke(instance, chosen.Args);
            // After the await, a Task<T> yields its Result; a non-generic async method's task has
            // an internal VoidTaskResult result type, which is mapped to null.
            if (result is Task task)
            {
                await task;
                var resultProperty = task.GetType().GetProperty("Result");
                result = resultProperty != null && resultProperty.PropertyType.Name != "VoidTaskResult" ? resultProperty.GetValue(task) : null;
            }
            // A stream (IAsyncEnumerable<T>) is written as the list of what it yields.
            var stream = result?.GetType().GetInterfaces().FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IAsyncEnumerable<>));
            // Calls ToListAsync with the stream's element type, enumerating under the request's
            // abort token.
            if (stream != null)
                result = await (Task<List<object?>>)typeof(ApiDispatcher).GetMethod(nameof(ToListAsync), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(stream.GetGenericArguments()).Invoke(null, [result, context.RequestAborted])!;
            await WriteAsync(context, StatusCodes.Status200OK, result);
        }
        catch (Exception ex)
        {
            // Reflection wraps an exception thrown by a synchronous method in
            // TargetInvocationException; unwrapping sends the inner message.
            while (ex is TargetInvocationException { InnerException: not null } || ex is AggregateException { InnerException: not null })
                ex = ex.InnerException!;
            context.RequestServices.GetRequiredService<ILogger<ApiDispatcher>>().LogWarning(ex, "{Service}/{Method} failed", service, method);
            await WriteAsync(context, StatusCodes.Status400BadRequest, new { message = ex.Message });
        }
    }

    /// <summary>
    /// Rules per parameter, in order: request abort token, signed-in user (null when anonymous),
    /// the body property of that name, the declared default, and null for a reference or Nullable
    /// type. A missing non-nullable value type without a default makes the form unusable, signalled
    /// by returning null.
    /// </summary>
    private static object?[]? TryBind(HttpContext context, MethodInfo method, JObject body, RequestUser? user)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            if (p.ParameterType == typeof(CancellationToken)) { args[i] = context.RequestAborted; continue; }
            if (p.ParameterType == typeof(RequestUser)) { args[i] = user; continue; }
            var token = Find(body, p.Name!);
            // A value that cannot be converted throws out of the whole request, not just this
            // form, and ends in a 400.
            if (token != null) { args[i] = token.Type == JTokenType.Null ? null : ToObject(token, p.ParameterType); continue; }
            if (p.HasDefaultValue) { args[i] = p.DefaultValue; continue; }
            if (!p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) != null) { args[i] = null; continue; }
            return null;
        }
        return args;
    }

    /// <summary>
    /// A type with a [JsonExtensionData] property, declared or inherited, goes through
    /// System.Text.Json with Web defaults; any other type goes through Newtonsoft with
    /// JsonSettings.
    /// </summary>
    private static object? ToObject(JToken token, Type type) =>
        type.GetProperties().Any(x => x.IsDefined(typeof(System.Text.Json.Serialization.JsonExtensionDataAttribute), true))
            ? System.Text.Json.JsonSerializer.Deserialize(token.ToString(Formatting.None), type, StjOptions)
            : token.ToObject(type, JsonSerializer.Create(JsonSettings));

    /// <summary>System.Text.Json values (JsonElement) read and written as the JSON they hold.</summary>
    private sealed class JsonElementConverter : JsonConverter<System.Text.Json.JsonElement>
    {
        public override System.Text.Json.JsonElement ReadJson(JsonReader reader, Type objectType, System.Text.Json.JsonElement existingValue, bool hasExistingValue, JsonSerializer serializer) =>
            System.Text.Json.JsonDocument.Parse(JToken.Load(reader).ToString(Formatting.None)).RootElement.Clone();

        /// <summary>
        /// A default JsonElement has no raw text to write, so it becomes null.
        /// </summary>
        public override void WriteJson(JsonWriter writer, System.Text.Json.JsonElement value, JsonSerializer serializer)
        {
            if (value.ValueKind == System.Text.Json.JsonValueKind.Undefined) writer.WriteNull();
            else writer.WriteRawValue(value.GetRawText());
        }
    }

    private static async Task<List<object?>> ToListAsync<T>(IAsyncEnumerable<T> stream, CancellationToken cancellationToken)
    {
        var items = new List<object?>();
        await foreach (var item in stream.WithCancellation(cancellationToken)) items.Add(item);
        return items;
    }

    /// <summary>
    /// Matches without regard to case; if the body holds both "Id" and "id", the first in document
    /// order is used.
    /// </summary>
    private static JToken? Find(JObject body, string name) =>
        body.Properties().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    /// <summary>
    /// Status and content type are set before the body is written; a null value is written as JSON
    /// null.
    /// </summary>
    private static async Task WriteAsync(HttpContext context, int status, object? value)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(JsonConvert.SerializeObject(value, JsonSettings));
    }
}
