using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.TransferFinance;

/// <summary>Calls through the host that must answer 200, or must fail with a 400 and its message.</summary>
internal static class AreaCalls
{
    public static async Task<JToken> OkAsync(this HostFixture host, HttpClient client, string service, string method, object body)
    {
        var (status, answer) = await host.CallAsync(service, method, body, client);
        Assert.True(status == 200, $"{service}/{method} answered {status}: {answer}");
        return answer!;
    }

    public static async Task<string> FailAsync(this HostFixture host, HttpClient client, string service, string method, object body)
    {
        var (status, answer) = await host.CallAsync(service, method, body, client);
        Assert.True(status == 400, $"{service}/{method} answered {status}: {answer}");
        return answer!["message"]!.ToString();
    }
}
