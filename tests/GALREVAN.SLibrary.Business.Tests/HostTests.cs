namespace GALREVAN.SLibrary.Business.Tests;

public class HostTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public HostTests(HostFixture host) => _host = host;

    [Fact]
    public async Task UnknownServiceIsNotFound()
    {
        var (status, body) = await _host.CallAsync("INoSuchService", "Get", new { });
        Assert.Equal(404, status);
        Assert.Contains("INoSuchService", body!["message"]!.ToString());
    }
}
