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
        var builder = WebApplication.CreateBuilder(args);
        // Request lines of every poll would drown the test output.
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        DigiCamControlStub.Map(app);
        ShareWorkerStub.Map(app);
        QuizScreenStub.Map(app);
        UpdateSiteStub.Map(app);
        AccountSiteStub.Map(app);
        AiProxyStub.Map(app);
        FalStub.Map(app);
        return app;
    }
}
