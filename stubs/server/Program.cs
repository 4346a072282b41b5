// Stand-in for the game's server: only the HTTP part that the CalmeRix launcher talks to
// (manifest, status, mod files, starter save, launcher download, registration and overlay pages).
// Start: dotnet run --project stubs/server --urls http://127.0.0.1:8081
using System.IO.Compression;
using System.Security.Cryptography;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var fajlokDir = Path.Combine(app.Environment.WebRootPath, "fajlok");
var kezdomentesDir = Path.Combine(app.Environment.ContentRootPath, "kezdomentes");

app.UseDefaultFiles();
app.UseStaticFiles(new StaticFileOptions { ServeUnknownFileTypes = true });

// A manifest fájllistája minden kérésnél a wwwroot/fajlok/ tartalmából készül.
app.MapGet("/api/manifest", (IConfiguration cfg) => new
{
    kiadas = cfg["kiadas"],
    launcherVerzio = cfg["launcherVerzio"],
    szerverCim = cfg["szerverCim"],
    szerverPort = cfg.GetValue<int>("szerverPort"),
    regisztracio = cfg["regisztracio"],
    discord = cfg["discord"],
    fajlok = Directory.GetFiles(fajlokDir, "*", SearchOption.AllDirectories).Select(f => new
    {
        ut = Path.GetRelativePath(fajlokDir, f).Replace('\\', '/'),
        meret = new FileInfo(f).Length,
        sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(f))).ToLowerInvariant()
    })
});

app.MapGet("/api/status", (IConfiguration cfg) => new { online = cfg.GetValue<bool>("online") });

// A kezdő mentést minden kérésnél a kezdomentes/ mappából csomagoljuk.
app.MapGet("/letoltes/kezdomentes.zip", () =>
{
    if (!Directory.Exists(kezdomentesDir)) return Results.NotFound();
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(kezdomentesDir, zip);
    zip.Position = 0;
    return Results.File(zip, "application/zip", "kezdomentes.zip");
});

app.Run();
