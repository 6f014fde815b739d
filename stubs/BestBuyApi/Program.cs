// Stand-in for the Best Buy marketplace seller API (see BestBuyApiServer): dotnet run --project stubs/BestBuyApi
BestBuyApi.BestBuyApiServer.Create(new WebApplicationOptions { Args = args }).Run();
