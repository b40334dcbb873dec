// Host of the stand-ins for the outside services SelveNex calls (see the README's table). One HTTPS
// listener on 127.0.0.1:443 with the setup's certificate; each service is one IStandIn file that
// maps its endpoints under its own Host header, found here by reflection.
using System.Net;
using SelveNex.StandIns;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var certificate = Environment.GetEnvironmentVariable("SELVENEX_STUBS_PFX") ?? "/etc/selvenex-stubs/tls/server.pfx";
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate, "")));
var app = builder.Build();
foreach (var type in typeof(IStandIn).Assembly.GetTypes()
             .Where(t => typeof(IStandIn).IsAssignableFrom(t) && t is { IsClass: true, IsAbstract: false }))
    ((IStandIn)Activator.CreateInstance(type)!).Map(app);
app.Run();

namespace SelveNex.StandIns
{
    /// <summary>One stand-in service: maps its endpoints, each with RequireHost of its host.</summary>
    internal interface IStandIn
    {
        void Map(WebApplication app);
    }
}
