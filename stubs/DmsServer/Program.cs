// Stand-in for the DMS server and, as a plain stand-in, its sign-in service: for tries and tests on
// this machine only. Start: dotnet run --project stubs/DmsServer -- --urls http://127.0.0.1:5080
DmsServer.DmsStub.Build(args).Run();
