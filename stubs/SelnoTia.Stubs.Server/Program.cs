// Stand-in for the servers the booth talks to (see StubServer.cs); not part of the booth.
using SelnoTia.Stubs.Server;

StubServer.Build(args).Run();
