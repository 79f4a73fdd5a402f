using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Host;

/// <summary>
/// Does what the platform's controllers do: POST /api/{service}/{method} resolves the registered
/// service by its interface's name, binds the method's parameters by name from the JSON body,
/// awaits the call and writes its result as JSON; an exception becomes a 400 with its message.
/// </summary>
public sealed class ApiDispatcher
{
    private static readonly JsonSerializerSettings JsonSettings = new()
    {
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        NullValueHandling = NullValueHandling.Include,
    };

    private readonly Dictionary<string, Type> _services;

    public ApiDispatcher(IServiceCollection services)
    {
        _services = services
            .Where(d => d.ServiceType.IsInterface && !d.ServiceType.IsGenericTypeDefinition)
            .GroupBy(d => d.ServiceType.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Last().ServiceType, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Extra binders for parameter types that do not come from the body (the signed-in user …).</summary>
    public static List<Func<HttpContext, Type, object?>> ContextBinders { get; } = new();

    public async Task InvokeAsync(HttpContext context, string service, string method)
    {
        try
        {
            if (!_services.TryGetValue(service, out var serviceType) && !_services.TryGetValue("I" + service, out serviceType))
            {
                await WriteAsync(context, StatusCodes.Status404NotFound, new { message = $"Unknown service '{service}'." });
                return;
            }
            JObject body;
            using (var reader = new StreamReader(context.Request.Body))
            {
                var text = await reader.ReadToEndAsync();
                body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            }
            var candidates = serviceType.GetInterfaces().Prepend(serviceType)
                .SelectMany(t => t.GetMethods())
                .Where(m => string.Equals(m.Name, method, StringComparison.OrdinalIgnoreCase)
                            || string.Equals(m.Name, method + "Async", StringComparison.OrdinalIgnoreCase))
                .ToList();
            var chosen = candidates
                .Select(m => (Method: m, Args: TryBind(context, m, body)))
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
            if (result is Task task)
            {
                await task;
                var resultProperty = task.GetType().GetProperty("Result");
                result = resultProperty != null && resultProperty.PropertyType.Name != "VoidTaskResult" ? resultProperty.GetValue(task) : null;
            }
            await WriteAsync(context, StatusCodes.Status200OK, result);
        }
        catch (Exception ex)
        {
            while (ex is TargetInvocationException { InnerException: not null } || ex is AggregateException { InnerException: not null })
                ex = ex.InnerException!;
            context.RequestServices.GetRequiredService<ILogger<ApiDispatcher>>().LogWarning(ex, "{Service}/{Method} failed", service, method);
            await WriteAsync(context, StatusCodes.Status400BadRequest, new { message = ex.Message });
        }
    }

    private static object?[]? TryBind(HttpContext context, MethodInfo method, JObject body)
    {
        var parameters = method.GetParameters();
        var args = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
        {
            var p = parameters[i];
            if (p.ParameterType == typeof(CancellationToken)) { args[i] = context.RequestAborted; continue; }
            var fromContext = ContextBinders.Select(b => b(context, p.ParameterType)).FirstOrDefault(v => v != null);
            if (fromContext != null) { args[i] = fromContext; continue; }
            var token = Find(body, p.Name!);
            if (token != null) { args[i] = token.Type == JTokenType.Null ? null : token.ToObject(p.ParameterType, JsonSerializer.Create(JsonSettings)); continue; }
            if (p.HasDefaultValue) { args[i] = p.DefaultValue; continue; }
            if (!p.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.ParameterType) != null) { args[i] = null; continue; }
            return null;
        }
        return args;
    }

    private static JToken? Find(JObject body, string name) =>
        body.Properties().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;

    private static async Task WriteAsync(HttpContext context, int status, object? value)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(JsonConvert.SerializeObject(value, JsonSettings));
    }
}
