/*
 * Runs the real server as a separate process for the tests. CopyBuild copies the built output into
 * a fresh temporary folder; the constructor then writes Settings.json there with a free loopback
 * port, starts the executable and waits until the port accepts TCP connections. Send and Post talk
 * to the server over HTTP with optional Basic credentials, and Log reads the log file it writes in
 * that folder. Dispose kills the process before deleting the folder. Infobase and Settings build
 * the infobase copies and settings that the tests pass in.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace PriceChecker1CServer.Tests;

/// <summary>The ids the test infobases share.</summary>
public static class Ids
{
    public const string PriceType = "00000000-0000-0000-0000-0000000000a1";
    public const string Store = "00000000-0000-0000-0000-0000000000b1";
}

/// <summary>
/// A copy of the built server in a folder of its own, started from its executable on a free
/// loopback port.
/// </summary>
public sealed class Server : IDisposable
{
    public const string Platform = "/opt/1cv8/8.3.25.1000";
    /// <summary>
    /// Prepared infobase sets under the test output directory, one folder per set holding a
    /// 1Cv8.json.
    /// </summary>
    public static readonly string Infobases = Path.Combine(AppContext.BaseDirectory, "Infobases");

    /// <summary>
    /// This is a field initializer, so the copy exists before the constructor body writes settings
    /// into it.
    /// </summary>
    public readonly string Dir = CopyBuild();
    public readonly HttpClient Http;
    private readonly Process _process;

    public Server() : this(new JObject())
    {
    }

    /// <summary>
    /// Any ServerPort in json is replaced, and the caller's object is changed in place, so it shows
    /// the chosen port afterwards.
    /// </summary>
    internal Server(JObject json)
    {
        json["ServerPort"] = FreePort();
        File.WriteAllText(Path.Combine(Dir, "Settings.json"), json.ToString());
        _process = Run(Dir);
        // Redirects are not followed, so tests can assert the 302 that saving the settings form
        // answers.
        Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://127.0.0.1:{json["ServerPort"]}/") };
        // Polls every 100 ms. After 300 caught failures the filter no longer matches, so the 301st
        // SocketException escapes and fails the test after about 30 s.
        for (var i = 0; ; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", (int)json["ServerPort"]!);
                return;
            }
            catch (SocketException) when (i < 300)
            {
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>A copy of a test infobase with the configuration's name and version set.</summary>
    public static string Infobase(string set, string name, string version)
    {
        var dir = Path.Combine(Infobases, $"{set}-{name}-{version}");
        var json = JObject.Parse(File.ReadAllText(Path.Combine(Infobases, set, "1Cv8.json")));
        // Name and synonym get the same value, which is why refusals quote the name twice.
        json["Метаданные"] = new JObject { ["Имя"] = name, ["Синоним"] = name, ["Версия"] = version };
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "1Cv8.json"), json.ToString());
        // The folder is returned as a file connection string, with its path in quotes.
        return $"File=\"{dir}\"";
    }

    /// <summary>Settings for a lookup in that infobase, every option on, store and price type set.</summary>
    public static JObject Settings(string set, string name, string version) => new()
    {
        ["Platform"] = Platform,
        ["DBPath"] = Infobase(set, name, version),
        ["PriceTypeId"] = Ids.PriceType,
        ["PriceTypeName"] = "Розничная",
        ["StoreId"] = Ids.Store,
        ["ProcessWeightBarcode"] = true,
        ["ShowProductInfo"] = true,
        ["ShowProductQuantity"] = true,
    };

    /// <summary>
    /// Binds port 0 so the OS assigns a free port, then releases it at once, leaving only the
    /// number for the server to bind.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string CopyBuild()
    {
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder until a parent holds
        // src/PriceChecker1CServer.csproj. TrimEnd drops the trailing separator so that
        // GetDirectoryName moves up a level.
        while (!File.Exists(Path.Combine(root, "src", "PriceChecker1CServer.csproj")))
        {
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        }
        // Uses the test assembly's build configuration name, so a Debug test run starts the server
        // built under src/bin/Debug/net10.0.
        var configuration = typeof(Server).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var build = Path.Combine(root, "src", "bin", configuration, "net10.0");
        var dir = Directory.CreateTempSubdirectory("pricechecker").FullName;
        foreach (var file in Directory.GetFiles(build, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dir, Path.GetRelativePath(build, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Settings.json and log files are not copied, so each copy starts with no saved
            // settings and no log, which FirstStartWritesDefaultSettings and Log rely on.
            if (Path.GetFileName(file) != "Settings.json" && !file.EndsWith(".log"))
            {
                File.Copy(file, target);
            }
        }
        return dir;
    }

    public static Process Run(string dir, params string[] args)
    {
        // Stderr is decoded as UTF-8 so that Cyrillic error text compares equal in StartTests.
        var startInfo = new ProcessStartInfo(Path.Combine(dir, "PriceChecker1CServer"))
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            StandardErrorEncoding = Encoding.UTF8,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }
        return Process.Start(startInfo)!;
    }

    public async Task<JObject> Post(string path, object body, string? user = null, string? password = null)
    {
        var response = await Send(HttpMethod.Post, path, body, user, password);
        // Any status but 200 fails the test here, before the body is parsed.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>Sends the body as JSON unless it is already HttpContent.</summary>
    public Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body = null, string? user = null, string? password = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            // Anonymous objects are serialized through JObject.FromObject, while HttpContent such
            // as a form is sent unchanged.
            request.Content = body as HttpContent ?? new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json");
        }
        if (user != null)
        {
            // Sends "user:password" in UTF-8 and Base64; a null password leaves "user:".
            request.Headers.Authorization = new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
        }
        return Http.SendAsync(request);
    }

    public string Log() => File.ReadAllText(Path.Combine(Dir, "PriceChecker1CServer.log"));

    public void Dispose()
    {
        // Kills the whole process tree and waits for it, so no file in Dir is held open when the
        // folder is deleted.
        _process.Kill(true);
        _process.WaitForExit();
        Http.Dispose();
        Directory.Delete(Dir, true);
    }
}
