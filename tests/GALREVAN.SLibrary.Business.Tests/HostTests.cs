/*
 * Tests the host's service endpoint through HostFixture.CallAsync, which names a service interface
 * and a method and gives back the HTTP status with the parsed body. A signed-in client gets 200
 * and an anonymous call gets 401. An unknown service gets 404, and a service that throws gives 400
 * with a message.
 */
namespace GALREVAN.SLibrary.Business.Tests;

/// <summary>The start: the host's endpoint, its sign-in and its answers.</summary>
public class HostTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public HostTests(HostFixture host) => _host = host;

    [Fact]
    public async Task SignedInCallReachesTheServiceAndAnonymousCallIsRefused()
    {
        var client = await _host.ClientForAsync();
        var (status, created) = await _host.CallAsync("ICirculationPolicyService", "Create", new
        {
            applicationId = _host.ApplicationId,
            model = new { code = "HOST-P1", name = "Host policy", groupTypeId = "g-host", archiveTypeId = "a-host", isActive = true }
        }, client);
        Assert.Equal(200, status);
        var (_, listed) = await _host.CallAsync("ICirculationPolicyService", "List", new { applicationId = _host.ApplicationId, query = new { } }, client);
        Assert.Contains(listed!["Data"]!, x => x["Id"]!.ToString() == created!["Id"]!.ToString());

        // With no client passed the call is anonymous, so the same List call that worked above is
        // refused with 401.
        var (anonymous, _) = await _host.CallAsync("ICirculationPolicyService", "List", new { applicationId = _host.ApplicationId, query = new { } });
        Assert.Equal(401, anonymous);
    }

    [Fact]
    public async Task UnknownServiceIsNotFoundAndExceptionIsBadRequest()
    {
        var client = await _host.ClientForAsync();
        var (missing, _) = await _host.CallAsync("INoSuchService", "Get", new { }, client);
        Assert.Equal(404, missing);
        // A fresh Guid matches no policy, so GetById fails and the host answers 400 with a
        // non-empty message.
        var (failed, body) = await _host.CallAsync("ICirculationPolicyService", "GetById", new { applicationId = _host.ApplicationId, id = Guid.NewGuid() }, client);
        Assert.Equal(400, failed);
        Assert.False(string.IsNullOrEmpty(body!["message"]?.ToString()));
    }
}
