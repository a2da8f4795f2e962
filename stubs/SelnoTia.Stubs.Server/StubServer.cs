namespace SelnoTia.Stubs.Server;

/// <summary>
/// Stand-in for the outside servers of the booth, all in one loopback web app: each *Stub file
/// maps the endpoints of one server. Not the real services; for runs and tests on this machine.
/// </summary>
public static class StubServer
{
    /// <summary>Builds the app; pass --urls http://127.0.0.1:0 for a free port.</summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        AiProxyStub.Map(app);
        FalStub.Map(app);
        return app;
    }
}
