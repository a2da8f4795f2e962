namespace SelnoTia.Tests;

public class SmokeTests
{
    [Fact]
    public async Task StubServerStarts()
    {
        using var http = new HttpClient();
        var r = await http.GetAsync(StubHost.BaseUrl + "/nothing");
        Assert.Equal(System.Net.HttpStatusCode.NotFound, r.StatusCode);
    }
}
