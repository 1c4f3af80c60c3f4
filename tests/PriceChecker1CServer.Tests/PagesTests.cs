/*
 * Drives the settings page at "/" and the barcode page at "/Check", giving each test its own
 * Server so that a saved form cannot leak into another test. Saving posts a URL-encoded form with
 * the settings-page credentials, and the server answers with a redirect. After that, the next
 * lookup, the written Settings.json and the re-rendered page must all reflect the new values.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace PriceChecker1CServer.Tests;

/// <summary>The settings page and the barcode check page through the running server.</summary>
public class PagesTests
{
    /// <summary>
    /// Complete form as the settings page submits it; tests remove or replace fields to reach each
    /// branch. showProductQuantity is absent, as an unchecked checkbox sends nothing.
    /// </summary>
    private static Dictionary<string, string> Form(string dbPath) => new()
    {
        ["platform"] = Server.Platform,
        ["dbPath"] = dbPath,
        ["dbUser"] = "",
        ["dbPassword"] = "",
        ["dbTimeout"] = "60",
        ["priceTypeId"] = Ids.PriceType,
        ["priceTypeName"] = "Розничная",
        ["storeId"] = "",
        ["storeName"] = "",
        ["showProductInfo"] = "true",
        ["serverPort"] = "9191",
        ["serverUser"] = "manager",
        ["serverPassword"] = "secret",
    };

    /// <summary>
    /// Passing FormUrlEncodedContent makes Server.Send post it unchanged instead of serializing it
    /// as JSON.
    /// </summary>
    private static Task<HttpResponseMessage> Post(Server server, Dictionary<string, string> form) =>
        server.Send(HttpMethod.Post, "/", new FormUrlEncodedContent(form), "admin", "admin");

    [Fact]
    public async Task SettingsPageAsksForTheServerCredentials()
    {
        using var server = new Server();
        var refused = await server.Send(HttpMethod.Get, "/");
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // The challenge scheme must be Basic so that a browser prompts for the credentials.
        Assert.StartsWith("Basic", refused.Headers.WwwAuthenticate.Single().Scheme);

        var page = await server.Send(HttpMethod.Get, "/", null, "admin", "admin");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        // The platform the server was configured with must appear as an option of the platform
        // list.
        Assert.Contains($"<option value=\"{Server.Platform}\">", await page.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SavingWithoutAPriceTypeAnswersItsMessage()
    {
        using var server = new Server();
        var form = Form("File=\"/db\"");
        // Without priceTypeId the save is rejected with 400 and a plain-text message.
        form.Remove("priceTypeId");
        var response = await Post(server, form);
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal("Не указан вид цены!", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task SavedSettingsAreShownWrittenAndUsedByTheNextLookup()
    {
        using var server = new Server(Server.Settings("ERP", "УправлениеПредприятием", "2.5.1.1"));
        var before = await server.Post("api/get_product_info", new { barcode = "4600000000017" });
        Assert.Equal("", (string?)before["product"]!["info"]);

        // Бух reads the description that ERP leaves out: the next lookup has to reconnect.
        var dbPath = Server.Infobase("Buh", "БухгалтерияПредприятия", "3.0.1.1");
        // The 302 is visible only because Server's client does not follow redirects.
        Assert.Equal(HttpStatusCode.Redirect, (await Post(server, Form(dbPath))).StatusCode);
        var after = await server.Post("api/get_product_info", new { barcode = "4600000000017" });
        Assert.Equal("Пастеризованное", (string?)after["product"]!["info"]);

        var saved = JObject.Parse(File.ReadAllText(Path.Combine(server.Dir, "Settings.json")));
        Assert.Equal(dbPath, (string?)saved["DBPath"]);
        // ServerPort is saved as posted, while the following requests still reach the server on
        // the port it started with.
        Assert.Equal(9191, (int)saved["ServerPort"]!);
        // The form has no showProductQuantity field, so it is saved as false.
        Assert.False((bool)saved["ShowProductQuantity"]!);

        // The page now needs the user and password that the form just saved.
        var page = await (await server.Send(HttpMethod.Get, "/", null, "manager", "secret")).Content.ReadAsStringAsync();
        // The page HTML-escapes the quotes of the connection string, so the page is decoded before
        // the search.
        Assert.Contains(dbPath, WebUtility.HtmlDecode(page));
        Assert.Contains("value=\"9191\"", page);
        Assert.Contains("name=\"showProductInfo\" value=\"true\" checked=\"checked\"", page);
        // An unchecked box renders without checked="checked".
        Assert.Contains("name=\"showProductQuantity\" value=\"true\" />", page);
    }

    [Fact]
    public async Task CheckPageServesTheBarcodeForm()
    {
        using var server = new Server();
        // The barcode page is served without credentials and posts to the lookup endpoint.
        var page = await server.Send(HttpMethod.Get, "/Check");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("/api/get_product_info", await page.Content.ReadAsStringAsync());
    }
}
