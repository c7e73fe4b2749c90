// Stand-in host for the outside servers PelviFen calls: the AI face service (FaceService.cs) and
// the PayNoi payment gateway (PayNoiGateway.cs), on 127.0.0.1:8000.
using StandIns;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["Urls"] ?? "http://127.0.0.1:8000");
builder.Services.AddHttpClient();
builder.Services.AddSingleton<FaceService>();
builder.Services.AddSingleton<PayNoiGateway>();

var app = builder.Build();
app.Services.GetRequiredService<FaceService>().Map(app);
app.Services.GetRequiredService<PayNoiGateway>().Map(app);
app.Run();
