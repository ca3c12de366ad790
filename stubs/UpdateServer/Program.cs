// Stand-in for the DorviRa update and catalogue server. Every answer is computed from the data
// folder (--data, default ./data) and the request, and signed with the stand-in key
// (signing-key.xml). Data layout:
//   builds/<product_id>/build.json   title, publisher, description, install, versions.<v>.delete
//   builds/<product_id>/<version>/   the files that version adds or changes over the one before
//   launcher/<version>/              the files of a launcher update
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DorviRaUpdate;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string home = FindHome();
string data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(home, "data"));
string keyXml = File.ReadAllText(app.Configuration["key"] ?? Path.Combine(home, "signing-key.xml"));
string cache = Directory.CreateTempSubdirectory("dorvira-standin-").FullName;
var json = new JsonSerializerOptions { IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

app.MapGet("/api/v1/client/catalog", (HttpRequest request, string channel) =>
{
    var builds = BuildIds().Select(id => new { id, info = BuildInfo(id) }).ToList();
    return Results.Json(new
    {
        schema_version = 1,
        default_product_id = (builds.FirstOrDefault(build => build.info.install) ?? builds.First()).id,
        builds = builds.Select(build => new
        {
            product_id = build.id,
            product_type = "game",
            build.info.title,
            build.info.publisher,
            build.info.description,
            website = build.info.install ? null : Origin(request) + "/builds/" + build.id,
            release = new { version = Versions(Path.Combine(data, "builds", build.id)).Last().ToString(), channel = channel ?? "stable" },
            capabilities = new { build.info.install }
        })
    }, json);
});

app.MapGet("/builds/{id}", (string id) =>
{
    if (!BuildIds().Contains(id)) return Results.NotFound();
    var info = BuildInfo(id);
    return Results.Content("<!doctype html><meta charset=utf-8><title>" + info.title + "</title><h1>" + info.title + "</h1><p>" + info.description + "</p>", "text/html; charset=utf-8");
});

app.MapGet("/api/v1/client/builds/{id}/install", (HttpRequest request, string id, string channel) =>
{
    if (!BuildIds().Contains(id) || !BuildInfo(id).install) return Results.NotFound();
    string folder = Path.Combine(data, "builds", id);
    return Results.Json(Offer(request, id, "game", folder, null, Versions(folder).Last(), channel), json);
});

app.MapGet("/api/v1/client/builds/{id}/update", (HttpRequest request, string id, string current, string channel) =>
    BuildIds().Contains(id) ? Results.Json(UpdateAnswer(request, id, "game", Path.Combine(data, "builds", id), current, channel), json) : Results.NotFound());

app.MapGet("/api/v1/client/launcher/update", (HttpRequest request, string current, string channel) =>
    Results.Json(UpdateAnswer(request, "dorvira-launcher", "launcher", Path.Combine(data, "launcher"), current, channel), json));

app.MapGet("/api/v1/client/builds/{id}/repair", (HttpRequest request, string id, string version, string channel) =>
{
    string folder = Path.Combine(data, "builds", id);
    if (!BuildIds().Contains(id) || !Version.TryParse(version, out var parsed) || !Versions(folder).Contains(parsed)) return Results.NotFound();
    channel ??= "stable";
    var tree = Tree(folder, parsed);
    var files = tree.Select(pair => new RepairFile
    {
        path = pair.Key, size_bytes = new FileInfo(pair.Value).Length, sha256 = UpdateSecurity.FileSha256(pair.Value),
        url = Origin(request) + "/files/" + id + "/" + version + "/" + pair.Key
    }).ToList();
    var delete = Deletes(id, parsed).Where(path => !tree.ContainsKey(path)).ToList();
    var manifest = new RepairManifest
    {
        product_id = id, files = files, delete = delete,
        signature = Sign(UpdateSecurity.RepairPayload(version, channel, files, delete)),
        signature_v2 = Sign(UpdateSecurity.RepairPayloadV2(id, version, channel, files, delete))
    };
    return Results.Json(new RepairApiResponse { product_id = id, version = version, channel = channel, signature_scheme = "dual-v1-v2", manifest = manifest }, json);
});

app.MapGet("/files/{id}/{version}/{**path}", (string id, string version, string path) =>
{
    string folder = Path.Combine(data, "builds", id);
    return BuildIds().Contains(id) && Version.TryParse(version, out var parsed) && Tree(folder, parsed).TryGetValue(path, out var file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.MapGet("/downloads/{name}", (string name) =>
{
    string file = Path.Combine(cache, Path.GetFileName(name));
    return File.Exists(file) ? Results.File(file, "application/zip", enableRangeProcessing: true) : Results.NotFound();
});

app.Run();

// A newer version than current is offered as a delta from a known current, else in full.
UpdateResponse UpdateAnswer(HttpRequest request, string productId, string productType, string folder, string current, string channel)
{
    var versions = Versions(folder);
    Version.TryParse(current, out var from);
    if (versions.Count == 0 || (from != null && versions.Last() <= from))
        return new UpdateResponse { available = false, product_id = productId, version = current, channel = channel ?? "stable" };
    return Offer(request, productId, productType, folder, from != null && versions.Contains(from) ? from : null, versions.Last(), channel);
}

UpdateResponse Offer(HttpRequest request, string productId, string productType, string folder, Version from, Version to, string channel)
{
    channel ??= "stable";
    string kind = productType == "launcher" ? "launcher" : from == null ? "full" : "delta";
    string fromText = kind == "delta" ? from.ToString() : string.Empty;
    string name = productId + "-" + to + "-" + kind + (fromText.Length > 0 ? "-from-" + fromText : string.Empty) + ".zip";
    string package = Path.Combine(cache, name);
    if (!File.Exists(package)) WritePackage(package, productId, productType, folder, kind == "delta" ? from : null, to);
    string sha = UpdateSecurity.FileSha256(package);
    long size = new FileInfo(package).Length;
    string url = Origin(request) + "/downloads/" + name;
    return new UpdateResponse
    {
        available = true, product_id = productId, version = to.ToString(), channel = channel, signature_scheme = "dual-v1-v2",
        package = new UpdatePackage
        {
            kind = kind, size_bytes = size, sha256 = sha, url = url, filename = name, from_version = fromText,
            signature = Sign(UpdateSecurity.PackagePayload(to.ToString(), kind, fromText, sha, size, url)),
            signature_v2 = Sign(UpdateSecurity.PackagePayloadV2(productId, to.ToString(), kind, fromText, sha, size, url))
        }
    };
}

// package-manifest.json and payload/...: every file of the version, or for a delta the files
// that changed since `from` and the ones to delete.
void WritePackage(string package, string productId, string productType, string folder, Version from, Version to)
{
    var target = Tree(folder, to);
    var previous = from == null ? new Dictionary<string, string>() : Tree(folder, from);
    var files = target.Where(pair => !previous.TryGetValue(pair.Key, out var old) || UpdateSecurity.FileSha256(old) != UpdateSecurity.FileSha256(pair.Value)).ToList();
    var delete = from == null
        ? (productType == "game" ? Deletes(productId, to).Where(path => !target.ContainsKey(path)).ToList() : new List<string>())
        : previous.Keys.Where(path => !target.ContainsKey(path)).ToList();
    var manifest = new PackageManifest
    {
        schema_version = 2, product_id = productId, product_type = productType, version = to.ToString(), delete = delete,
        files = files.Select(pair => new RepairFile { path = pair.Key, size_bytes = new FileInfo(pair.Value).Length, sha256 = UpdateSecurity.FileSha256(pair.Value) }).ToList()
    };
    string temporary = package + ".tmp";
    using (var archive = ZipFile.Open(temporary, ZipArchiveMode.Create))
    {
        using (var writer = new StreamWriter(archive.CreateEntry("package-manifest.json").Open(), new UTF8Encoding(false)))
            writer.Write(JsonSerializer.Serialize(manifest, json));
        foreach (var pair in files) archive.CreateEntryFromFile(pair.Value, "payload/" + pair.Key);
    }
    File.Move(temporary, package, true);
}

// The files of a version: each version folder up to it laid over the one before, less the
// paths deleted on the way.
Dictionary<string, string> Tree(string folder, Version version)
{
    var tree = new Dictionary<string, string>(StringComparer.Ordinal);
    foreach (var step in Versions(folder).Where(value => value <= version))
    {
        string root = Path.Combine(folder, step.ToString());
        foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            tree[Path.GetRelativePath(root, file).Replace('\\', '/')] = file;
        if (Path.GetFileName(folder) != "launcher")
            foreach (string path in VersionDeletes(Path.GetFileName(folder), step)) tree.Remove(path);
    }
    return tree;
}

List<string> Deletes(string id, Version version) =>
    Versions(Path.Combine(data, "builds", id)).Where(value => value <= version).SelectMany(value => VersionDeletes(id, value)).Distinct().ToList();

List<string> VersionDeletes(string id, Version version) =>
    BuildInfo(id).versions?.GetValueOrDefault(version.ToString())?.delete ?? new List<string>();

List<Version> Versions(string folder) => !Directory.Exists(folder) ? new List<Version>() :
    Directory.GetDirectories(folder).Select(path => Version.TryParse(Path.GetFileName(path), out var value) ? value : null).Where(value => value != null).OrderBy(value => value).ToList();

List<string> BuildIds() => !Directory.Exists(Path.Combine(data, "builds")) ? new List<string>() :
    Directory.GetDirectories(Path.Combine(data, "builds")).Select(Path.GetFileName).Where(UpdateSecurity.IsValidProductId).OrderBy(id => id, StringComparer.Ordinal).ToList();

BuildInfo BuildInfo(string id) => JsonSerializer.Deserialize<BuildInfo>(File.ReadAllText(Path.Combine(data, "builds", id, "build.json")), json);

string Origin(HttpRequest request) => request.Scheme + "://" + request.Host;

string Sign(string payload)
{
    using var rsa = RSA.Create();
    rsa.FromXmlString(keyXml.Substring(keyXml.IndexOf("<RSAKeyValue>", StringComparison.Ordinal)));
    return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
}

static string FindHome()
{
    string directory = AppContext.BaseDirectory;
    while (directory != null && !File.Exists(Path.Combine(directory, "signing-key.xml"))) directory = Path.GetDirectoryName(directory.TrimEnd('/'));
    return directory ?? Directory.GetCurrentDirectory();
}

class BuildInfo
{
    public string title;
    public string publisher;
    public string description;
    public bool install;
    public Dictionary<string, VersionInfo> versions;
}

class VersionInfo
{
    public List<string> delete;
}
