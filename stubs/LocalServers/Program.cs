// Stand-in for the launcher's outside servers, on 127.0.0.1 only.
// Usage: dotnet run --project stubs/LocalServers -- --files <folder> [--reports <folder>] [--Promo:ContractEvery 5] [--login 2106] [--urls http://127.0.0.1:5080]
using LocalServers;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
var app = builder.Build();
FileHost.Map(app, builder.Configuration["files"] ?? "files");
ReportCollector.Map(app, builder.Configuration["reports"] ?? "reports");
PromoBackend.Map(app, builder.Configuration.GetSection("Promo").Get<PromoSettings>() ?? new PromoSettings());
using var login = LoginListener.Start(int.Parse(builder.Configuration["login"] ?? "2106"));
app.Run();
