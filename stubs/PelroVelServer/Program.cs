// Stand-in for the PelroVel service: starts StubServer. Not the real service.
// dotnet run --project stubs/PelroVelServer -- --urls http://127.0.0.1:5080
PelroVelServer.StubServer.Build(args).Run();
