// Stand-in for ZenvaRio Web: `dotnet run --project stubs/Api -- --urls http://127.0.0.1:8000`.
ZenvaRio.Api.ApiServer.Build(args).Run();
