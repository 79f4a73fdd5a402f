using GALREVAN.Identity.Authentication.Extensions;
using GALREVAN.SLibrary.Business;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using GALREVAN.SLibrary.Host;
using Hangfire;
using Hangfire.InMemory;
using Microsoft.AspNetCore.Authentication.JwtBearer;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;
var configuration = builder.Configuration;

services.AddHttpContextAccessor();
services.AddHangfire(x => x.UseInMemoryStorage());
services.AddHangfireServer(o => o.Queues = HostQueues.All);

// The platform's modules (stand-ins), then this assembly's own registrations, which override them.
services.AddPlatformStandIns(configuration);
services.RegisterSLibraryComponents(configuration);

services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => IdentityStandIn.ConfigureJwtBearer(o, configuration));
services.AddAuthorization();

// The SQLite stand-in goes last: it re-points every DbContext registered above.
services.UseSqliteStandIn(configuration);
services.AddSingleton(new ApiDispatcher(services));

var app = builder.Build();
SqliteStandIn.CreateSchema(app.Services, configuration.GetValue("SqliteStandIn:ResetOnStart", true));
await HostApplication.SeedAsync(app.Services, configuration);
HostApplication.ScheduleRecurringJobs(app.Services, configuration);

app.UseAuthentication();
app.UseMiddleware<SessionValidationMiddleware>();
app.UseAuthorization();

app.MapPost("/api/{service}/{method}", (HttpContext context, string service, string method) =>
    context.RequestServices.GetRequiredService<ApiDispatcher>().InvokeAsync(context, service, method));
app.MapSessionEndpoints();

app.Run();

public partial class Program;

/// <summary>Every Hangfire queue the code names; the server listens on all of them.</summary>
public static class HostQueues
{
    public static readonly string[] All = { "default", "variant-batch-creation", "user-card-photo-import" };
}
