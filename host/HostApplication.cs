using GALREVAN.ApplicationMng.Entities;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Constants.Constants;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.SLibrary.Business;
using GALREVAN.SLibrary.Business.ResPartner.Synchronized;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using GALREVAN.SLibrary.Business.SercurityServices.InactiveAccountMng;
using GALREVAN.SLibrary.Business.StatusChangeSchedule;
using Hangfire;

namespace GALREVAN.SLibrary.Host;

/// <summary>
/// What the platform would hold before this assembly runs: one application (saved through the
/// ApplicationMng stand-in, so its after-saved interceptors seed it), its administrator and its
/// numbering sequences, from the "Host" section; and the recurring jobs the code means to be
/// scheduled, for that application.
/// </summary>
public static class HostApplication
{
    public static Guid ApplicationId(IConfiguration configuration) =>
        configuration.GetValue<Guid>("Host:Application:Id");

    public static async Task SeedAsync(IServiceProvider provider, IConfiguration configuration)
    {
        var applicationId = ApplicationId(configuration);
        var system = RequestUserUtils.CreateRequestUser(applicationId, UserConstants.InternalSystemUserId, "system");
        using var scope = provider.CreateScope();
        var applications = scope.ServiceProvider.GetRequiredService<GALREVAN.ApplicationMng.Business.IApplicationService>();
        if (await applications.FindAsync(applicationId) == null)
        {
            await applications.SaveAsync(new SystemApplication
            {
                Id = applicationId,
                Code = configuration["Host:Application:Code"] ?? "slibrary",
                Name = configuration["Host:Application:Name"],
            }, system);
        }

        var users = scope.ServiceProvider.GetRequiredService<IUserService>();
        var userName = configuration["Host:Administrator:UserName"] ?? "admin";
        if (await users.FindByUsernameAsync(applicationId, userName) == null)
        {
            await users.CreateAsync(applicationId, new UserCreateModel
            {
                UserName = userName,
                Name = configuration["Host:Administrator:FullName"],
                Password = configuration["Host:Administrator:Password"],
                IsSuperUser = true,
            }, system);
        }

        // The application's numbering sequences ("Host:Sequences"), such as "user-card", from
        // which a card saved with the empty-Guid code placeholder takes its code.
        var sequences = scope.ServiceProvider.GetRequiredService<ISequenceService>();
        foreach (var sequence in configuration.GetSection("Host:Sequences").Get<List<Sequence>>() ?? new())
        {
            if ((await sequences.GetNextSequenceByCode(applicationId, sequence.Code, false)).Value == null)
                await sequences.SaveAsync(applicationId, sequence, false);
        }
    }

    public static void ScheduleRecurringJobs(IServiceProvider provider, IConfiguration configuration)
    {
        var applicationId = ApplicationId(configuration);
        var jobs = provider.GetRequiredService<IRecurringJobManager>();
        jobs.AddOrUpdate<IInactiveAccountScanJob>($"inactive-account-scan-{applicationId}", x => x.ExecuteAsync(applicationId), Cron.Daily());
        jobs.AddOrUpdate<UserCardAutoRenewJob>($"user-card-auto-renew-{applicationId}", x => x.ExecuteAsync(applicationId), Cron.Daily());
        jobs.AddOrUpdate<IUpdateStatusService>($"user-card-status-{applicationId}", x => x.UpdateStatus(applicationId), Cron.Daily());
        jobs.AddOrUpdate<OverdueLineItemsJob>($"line-item-overdue-{applicationId}", x => x.RunAsync(applicationId), Cron.Daily());
        jobs.AddOrUpdate<LibraryStatisticsJob>($"library-statistics-{applicationId}", x => x.Run(applicationId), Cron.Daily());
    }
}

/// <summary>The overdue marker, run with the date of the day it runs on.</summary>
public class OverdueLineItemsJob(IStatusChangeLineItemsService service)
{
    public Task RunAsync(Guid applicationId) =>
        service.PatchUpdateStatusLineItemAsync(applicationId, DateTime.Now, UserConstants.InternalSystemUserId, true);
}

/// <summary>The statistics job: it enqueues the save of the month of the day it runs on.</summary>
public class LibraryStatisticsJob(IETLLibraryStatisticcService service)
{
    public void Run(Guid applicationId) => service.JobSaveAsync(applicationId, DateTime.Now);
}
