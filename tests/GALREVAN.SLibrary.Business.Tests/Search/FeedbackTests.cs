/*
 * Exercises the duplicate guard on reading-session feedback by saving sessions through the host's
 * feedback service as administrator. It then counts stored rows straight from the feedback
 * database. Session builds the payload, SaveAsync returns status and body without asserting
 * success so refusals can be read, and StoredAsync reports what was actually persisted. Each test
 * uses a new application, so its counts start at zero.
 */
using GALREVAN.BaseFeedback.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SLibrary.Business.Tests.Search;

/// <summary>The reading-session duplicate guard (FB1): the platform's feedback service as the host joins it.</summary>
public class FeedbackTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public FeedbackTests(HostFixture host) => _host = host;

    /// <summary>
    /// The clash key is the creator plus the RegisterTime and RegisterLocation values. Status 1 is
    /// the published form the guard checks and 0 the draft. An explicit id lets a test save the
    /// same registration again.
    /// </summary>
    private static object Session(Guid? creator, string time, string place, int status = 1, Guid? id = null) => new
    {
        id = id ?? Guid.NewGuid(), type = "reading-session", statusObj = status, createdByUserId = creator,
        metadataContentObjs = new[] { new { fieldName = "RegisterTime", fieldValues = time }, new { fieldName = "RegisterLocation", fieldValues = place } }
    };

    /// <summary>
    /// Goes through AdminCallAsync rather than OkAsync, so a 400 comes back as a status to assert
    /// on instead of failing inside the helper.
    /// </summary>
    private Task<(int Status, Newtonsoft.Json.Linq.JToken? Body)> SaveAsync(Guid app, params object[] feedbacks) =>
        _host.AdminCallAsync("IFeedbackService", "Save", new { applicationId = app, feedbacks, actorId = Guid.NewGuid() });

    private async Task<int> StoredAsync(Guid app)
    {
        using var scope = _host.Scope();
        return await scope.ServiceProvider.GetRequiredService<FeedbackDbContext>().Feedbacks.CountAsync(x => x.ApplicationId == app);
    }

    [Fact]
    public async Task ASecondPublishedSessionOfTheSameReaderTimeAndPlaceIsRefused()
    {
        var app = Guid.NewGuid();
        var reader = Guid.NewGuid();
        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-05-02 08:00", "Phòng đọc 1"))).Status);

        var (status, body) = await SaveAsync(app, Session(reader, "2024-05-02 08:00", "Phòng đọc 1"));
        Assert.Equal(400, status);
        // The refusal names its reason in the body's message, and the stored count stays at 1, so
        // nothing of the second save was written.
        Assert.Equal("DuplicateReadingSession", body!["message"]!.ToString());
        Assert.Equal(1, await StoredAsync(app));
    }

    [Fact]
    public async Task OnlyTheSameCreatorTimeAndPlaceTogetherClash()
    {
        var app = Guid.NewGuid();
        var (reader, other) = (Guid.NewGuid(), Guid.NewGuid());
        var first = Guid.NewGuid();
        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-05-02 08:00", "Phòng đọc 1", id: first))).Status);

        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-05-02 08:00", "Phòng đọc 2"))).Status);
        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-05-02 14:00", "Phòng đọc 1"))).Status);
        Assert.Equal(200, (await SaveAsync(app, Session(other, "2024-05-02 08:00", "Phòng đọc 1"))).Status);
        // Sessions that name no creator are saved under their actors (a new one each call here), so they do not clash either.
        Assert.Equal(200, (await SaveAsync(app, Session(null, "2024-05-02 10:00", "Phòng đọc 1"))).Status);
        Assert.Equal(200, (await SaveAsync(app, Session(null, "2024-05-02 10:00", "Phòng đọc 1"))).Status);
        // Saving the registration itself again is no clash.
        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-05-02 08:00", "Phòng đọc 1", id: first))).Status);
        // Six rows are stored: the first registration, the three that differ in place, time or
        // creator, and the two creatorless ones. Saving the first again by its own id adds no row.
        Assert.Equal(6, await StoredAsync(app));
    }

    [Fact]
    public async Task DraftsNeitherClashNorBlockAndOneClashRejectsTheWholeBatch()
    {
        var app = Guid.NewGuid();
        var reader = Guid.NewGuid();
        // Two identical drafts are both accepted, and then a published session with the same key
        // is too. So drafts neither clash with each other nor block a later published one.
        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-06-01 08:00", "Phòng đọc 1", status: 0))).Status);
        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-06-01 08:00", "Phòng đọc 1", status: 0))).Status);
        Assert.Equal(200, (await SaveAsync(app, Session(reader, "2024-06-01 08:00", "Phòng đọc 1"))).Status);

        // The batch's first session clashes with nothing, but the second repeats the published
        // one. The whole call fails and the stored count stays at 3.
        var (status, _) = await SaveAsync(app, Session(reader, "2024-06-03 08:00", "Phòng đọc 3"), Session(reader, "2024-06-01 08:00", "Phòng đọc 1"));
        Assert.Equal(400, status);
        Assert.Equal(3, await StoredAsync(app));
    }
}
