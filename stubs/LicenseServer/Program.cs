// Stand-in for the vendor's licence server: it logs each request and refuses it with an HTTP error and a JSON message.
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:5090");
var app = builder.Build();

app.Run(async context =>
{
    var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    app.Logger.LogWarning("Licence request {Method} {Path} {Body}: refused", context.Request.Method, context.Request.Path, body);
    context.Response.StatusCode = StatusCodes.Status403Forbidden;
    await context.Response.WriteAsJsonAsync(new { status = "Refused", message = "This licence server grants no licence." });
});

app.Run();
