// Stand-in for the install API server, which cannot be had here. It answers the requests of the
// installer's Downloader and Installer on http://localhost:<port>/ from a folder on this machine:
//   <root>/<program>/<version>/                     that version's files, zipped on each request
//   <root>/<program>/<version>.install-config.xml   that version's install configuration
//   <root>/tools/<name>.exe                         a helper tool
// Start: dotnet run --project stubs/DownloadServer -- <root folder> [port]
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: DownloadServer <root folder> [port]");
    return 2;
}

var root = Path.GetFullPath(args[0]);
var port = args.Length > 1 ? int.Parse(args[1]) : 8080;

var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();
Console.WriteLine("Serving `{0}' at http://localhost:{1}/", root, port);

while (true)
{
    var context = listener.GetContext();
    var path = context.Request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
    (string ContentType, byte[] Body) answer;

    try
    {
        answer = Answer(path);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine(ex);
        answer = ("text/plain", Encoding.UTF8.GetBytes(ex.Message));
        context.Response.StatusCode = 500;
    }

    if (answer.Body == null)
        context.Response.StatusCode = 404;
    else
    {
        context.Response.ContentType = answer.ContentType;
        context.Response.ContentLength64 = answer.Body.Length;
        context.Response.OutputStream.Write(answer.Body);
    }

    Console.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Response.StatusCode);
    context.Response.Close();
}

(string, byte[]) Answer(string[] path)
{
    if (path.Length == 3 && path[0] == "api" && path[1] == "tools")
        return ("application/vnd.microsoft.portable-executable", ReadOrNull(Path.Combine(root, "tools", path[2] + ".exe")));

    if (path.Length < 4 || path[0] != "api" || path[1] != "download")
        return (null, null);

    var program = Path.Combine(root, path[2]);

    if (path.Length == 4 && path[3] == "version")
        return ("text/plain", HighestVersion(program));

    if (path.Length == 5 && path[4] == "install-config")
        return ("application/xml", ReadOrNull(Path.Combine(program, path[3] + ".install-config.xml")));

    if (path.Length == 4)
        return ("application/zip", Zip(Path.Combine(program, path[3])));

    return (null, null);
}

byte[] ReadOrNull(string file)
{
    return File.Exists(file) ? File.ReadAllBytes(file) : null;
}

byte[] HighestVersion(string programDirectory)
{
    if (!Directory.Exists(programDirectory))
        return null;

    var highest = Directory.GetDirectories(programDirectory)
                           .Select(Path.GetFileName)
                           .OrderBy(name => Version.TryParse(name, out var version) ? version : null)
                           .ThenBy(name => name, StringComparer.Ordinal)
                           .LastOrDefault();

    return highest == null ? null : Encoding.UTF8.GetBytes(highest);
}

byte[] Zip(string versionDirectory)
{
    if (!Directory.Exists(versionDirectory))
        return null;

    using (var memory = new MemoryStream())
    {
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in Directory.EnumerateFiles(versionDirectory, "*", SearchOption.AllDirectories))
                archive.CreateEntryFromFile(file, Path.GetRelativePath(versionDirectory, file).Replace(Path.DirectorySeparatorChar, '/'));
        }

        return memory.ToArray();
    }
}
