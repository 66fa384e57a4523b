// Stand-in for the app's server: start with
//   dotnet run --project stubs/Server -- --urls http://127.0.0.1:5080 [--user <e-mail>]
await BrisaRa.StubServer.StubServerApp.Create(args).RunAsync();
