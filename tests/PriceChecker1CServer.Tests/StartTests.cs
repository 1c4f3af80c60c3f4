/*
 * Checks the server's start-up behaviour: a lookup with no infobase path, the -Test1CConnector
 * command line, the default Settings.json written on first start, and the CORS preflight answer.
 * Two of these tests run the executable straight from a CopyBuild folder instead of through
 * Server, so they delete that folder themselves.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace PriceChecker1CServer.Tests;

public class StartTests
{
    [Fact]
    public async Task ProductInfoWithoutDatabaseAnswersItsReason()
    {
        using var server = new Server();
        var answer = await server.Post("api/get_product_info", new { barcode = "4600000000017" });
        Assert.Equal(-1, (int)answer["result"]!);
        Assert.Equal("Путь к базе данных не задан!", (string?)answer["message"]);
    }

    [Fact]
    public void ConnectionTestCommandLineFailsWithReason()
    {
        var dir = Server.CopyBuild();
        // Passes an empty platform argument; the check must exit with code 1 and print only the
        // reason to stderr.
        using var process = Server.Run(dir, "-Test1CConnector", "", "x");
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(1, process.ExitCode);
        Assert.Equal("Платформа 1С:Предприятие не задана!", error.Trim());
        Directory.Delete(dir, true);
    }

    [Fact]
    public void FirstStartWritesDefaultSettings()
    {
        var dir = Server.CopyBuild();
        var settings = Path.Combine(dir, "Settings.json");
        using var process = Server.Run(dir);
        // No Settings.json was copied, so the server must write one; the loop waits for it for up
        // to about 30 s.
        for (var i = 0; i < 300 && !File.Exists(settings); i++)
        {
            Thread.Sleep(100);
        }
        process.Kill(true);
        process.WaitForExit();
        var json = JObject.Parse(File.ReadAllText(settings));
        Assert.Equal(9090, (int)json["ServerPort"]!);
        Assert.Equal("admin", (string?)json["ServerUser"]);
        Assert.Equal(3600, (int)json["DBTimeout"]!);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task ApiAnswersCrossOriginPreflight()
    {
        using var server = new Server();
        // The preflight carries no credentials yet is still answered with 200.
        var response = await server.Send(HttpMethod.Options, "api/get_product_info");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("Authorization", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
    }
}
