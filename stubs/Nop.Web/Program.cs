// The example host (see HostApp): dotnet run --project stubs/Nop.Web
var app = await Nop.Web.HostApp.CreateAsync(new WebApplicationOptions { Args = args });
app.Run();
