// Stand-in for the online file-scanning service that Uploader talks to. It is not the real
// service: it keeps the uploaded files and the scans in memory and answers the requests that
// MainWindow makes, in the JSON that MainWindow parses. Every scan runs 10 engines, and each
// progress request for a started scan finishes one more of them.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

const long MaxSize = 30 * 1024 * 1024;
const int Engines = 10;
var files = new Dictionary<string, (byte[] Content, string Sha256)>();
var scans = new List<Scan>();
var gate = new object();

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(options => options.Limits.MaxRequestBodySize = MaxSize);
var app = builder.Build();

Scan Find(string sid)
{
    return scans.FirstOrDefault(s => s.Sid == sid);
}

// MyUploader sends one part named "file" and no closing boundary, so only that part is read.
app.MapPost("/api_file_upload/up/up.php", async (HttpRequest request) =>
{
    var boundary = HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(request.ContentType).Boundary).Value;
    var reader = new MultipartReader(boundary, request.Body);
    var section = await reader.ReadNextSectionAsync();
    if (section == null || !ContentDispositionHeaderValue.TryParse(section.ContentDisposition, out var disposition)
        || disposition.Name.Value.Trim('"') != "file")
    {
        return Results.Json(new { status = "406" });
    }
    var content = new MemoryStream();
    await section.Body.CopyToAsync(content);
    var name = HeaderUtilities.RemoveQuotes(disposition.FileName).Value;
    var bytes = content.ToArray();
    var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    lock (gate)
    {
        files[name] = (bytes, hash);
        var scan = scans.FirstOrDefault(s => s.Sha256 == hash);
        if (scan == null)
        {
            return Results.Json(new { status = "200" });
        }
        return Results.Json(new { status = "201", sid = scan.Sid, work_id = scan.Number, history_flag = scan.Finished == Engines ? scan.Number : 0 });
    }
});

app.MapPost("/scanapi/external_autoscan_api.php", (string filename) =>
{
    lock (gate)
    {
        if (filename == null || !files.TryGetValue(filename, out var file))
        {
            return Results.Json(new { status = "406" });
        }
        if (file.Content.Length == 0)
        {
            return Results.Json(new { status = "402" });
        }
        if (file.Content.Length > MaxSize)
        {
            return Results.Json(new { status = "403" });
        }
        var scan = new Scan
        {
            Sid = Guid.NewGuid().ToString("N"),
            Number = scans.Count + 1,
            Name = filename,
            Size = file.Content.Length,
            Sha256 = file.Sha256
        };
        scans.Add(scan);
        return Results.Json(new { status = "200", sid = scan.Sid });
    }
});

app.MapPost("/index.php", (string sid) =>
{
    lock (gate)
    {
        return Results.Json(new { status = Find(sid) == null ? "404" : "200" });
    }
});

app.MapPost("/scanapi/scanbypython_test.php", (string sid) =>
{
    lock (gate)
    {
        var scan = Find(sid);
        if (scan == null)
        {
            return Results.Json(new { status = "404" });
        }
        scan.Started = true;
        return Results.Json(new { status = "200" });
    }
});

app.MapPost("/api_file_upload/scanapi_getpgvalue.php", (string sid, string flag) =>
{
    lock (gate)
    {
        var scan = Find(sid);
        if (scan == null)
        {
            return Results.Json(new { status = "404" });
        }
        if (flag == "total")
        {
            return Results.Json(new { status = "200", value = Engines });
        }
        if (scan.Started && scan.Finished < Engines)
        {
            scan.Finished++;
        }
        return Results.Json(new { status = "200", value = scan.Finished });
    }
});

IResult Report(string lang, string sid)
{
    lock (gate)
    {
        var scan = Find(sid);
        if (scan == null)
        {
            return Results.NotFound();
        }
        var html = "<html><body><h1>Scan report</h1><p>File: " + WebUtility.HtmlEncode(scan.Name) + "</p>"
            + "<p>Size: " + scan.Size + " bytes</p><p>SHA-256: " + scan.Sha256 + "</p>"
            + "<p>Engines finished: " + scan.Finished + " of " + Engines + "</p>"
            + "<p>Language: " + WebUtility.HtmlEncode(lang) + "</p></body></html>";
        return Results.Content(html, "text/html; charset=utf-8");
    }
}

app.MapGet("/language/{lang}/report/{sid}", Report);
app.MapGet("/language/{lang}/{sid}", Report);

app.Run("http://localhost:5080");

class Scan
{
    public string Sid;
    public int Number;
    public string Name;
    public long Size;
    public string Sha256;
    public bool Started;
    public int Finished;
}
