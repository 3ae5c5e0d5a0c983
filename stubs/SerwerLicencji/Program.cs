// STAND-IN: zastepuje serwer licencji (WooCommerce API Manager pod https://licencje.example), ktorego tu nie ma.
// Kazde zadanie POST, dla kazdej akcji wc_am_action, dostaje odmowe: {"success": false, "error": ...}.
// Nie zna zadnego klucza i niczego nie aktywuje. Argumenty: certyfikat PEM, klucz PEM, [port, domyslnie 443].
using System.Net;
using System.Security.Cryptography.X509Certificates;

var certyfikat = X509Certificate2.CreateFromPemFile(args[0], args[1]);
var port = args.Length > 2 ? int.Parse(args[2]) : 443;

var budowniczy = WebApplication.CreateSlimBuilder();
budowniczy.Logging.ClearProviders();
budowniczy.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, o => o.UseHttps(certyfikat)));
var serwer = budowniczy.Build();

serwer.MapPost("/", async (HttpRequest zadanie) =>
{
    var akcja = zadanie.HasFormContentType ? (await zadanie.ReadFormAsync())["wc_am_action"].ToString() : "";
    return Results.Json(new Dictionary<string, object>
    {
        ["success"] = false,
        ["error"] = $"Odmowa ({akcja}): serwer licencji nie potwierdza tego klucza.",
    });
});

Console.WriteLine($"Serwer licencji (stand-in, zawsze odmawia) na https://127.0.0.1:{port}/");
serwer.Run();
