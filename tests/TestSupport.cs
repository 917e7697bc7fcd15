using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenreLio.Launcher.Tests;

/// <summary>A folder of its own for one test, removed afterwards.</summary>
sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenrelio-" + Guid.NewGuid().ToString("N"))).FullName;

    public string this[string name] => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, true); }
        catch (IOException) { }
    }
}

/// <summary>Answers every request from the test's function and keeps what was asked.</summary>
sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string?> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
    {
        Requests.Add(request);
        Bodies.Add(request.Content is null ? null : await request.Content.ReadAsStringAsync(cancel));
        return answer(request);
    }

    public static HttpResponseMessage Json(object body, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
}

static class Game
{
    public static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    public static string Manifest(string version, IEnumerable<(string Path, byte[] Bytes)> files) => JsonSerializer.Serialize(new
    {
        format = 1,
        product = "zenrelio",
        executable = GameManifest.Executable,
        version,
        files = files.Select(file => new { path = file.Path, size = file.Bytes.LongLength, sha256 = Sha(file.Bytes) }),
    });

    /// <summary>Puts the files and their marker into the folder, as a finished install leaves them.</summary>
    public static void Install(string folder, string version, params (string Path, byte[] Bytes)[] files)
    {
        foreach (var (path, bytes) in files)
        {
            var target = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.WriteAllBytes(target, bytes);
        }
        File.WriteAllText(Path.Combine(folder, GameInstaller.MarkerName), Manifest(version, files));
    }

    public static (string, byte[])[] Files(params string[] texts) =>
        [(GameManifest.Executable, Encoding.UTF8.GetBytes("game")), .. texts.Select((text, index) => ($"data/part{index}.pak", Encoding.UTF8.GetBytes(text)))];
}
