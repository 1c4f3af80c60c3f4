/*
 * Exercises the three infobase endpoints that the settings page calls (connection test, price
 * types and stores), each posted as a JSON body naming the platform and an infobase connection
 * string. One Server is shared by every test in the class through the xUnit class fixture and is
 * started with empty settings. These requests therefore depend only on the body and the
 * settings-page credentials, not on saved settings. Each infobase comes from Server.Infobase,
 * which stamps a configuration name and version onto a prepared set, so one set can pass as
 * several configurations and versions.
 */
using System.Net;
using Newtonsoft.Json;

namespace PriceChecker1CServer.Tests;

/// <summary>Connection test, price types and stores through the running server and the 1C stand-in.</summary>
public class InfobaseTests : IClassFixture<Server>
{
    /// <summary>
    /// JSON fragment for the one store every test infobase holds, spliced into the expected store
    /// maps below.
    /// </summary>
    private const string Store = $"\"{Ids.Store}\":\"Магазин\"";
    private readonly Server _server;

    public InfobaseTests(Server server) => _server = server;

    /// <summary>
    /// Request body with an empty infobase user and password; the platform is always the one Server
    /// is built with.
    /// </summary>
    private static object Database(string dbPath) => new { platform = Server.Platform, dbPath, dbUser = "", dbPassword = "" };

    /// <summary>
    /// The same set, name and version map to the same folder, so repeated calls rewrite one copy.
    /// </summary>
    private static object Database(string set, string name, string version) => Database(Server.Infobase(set, name, version));

    /// <summary>With the settings page's credentials, admin/admin by default.</summary>
    private Task<HttpResponseMessage> Send(string path, object body) => _server.Send(HttpMethod.Post, path, body, "admin", "admin");

    [Theory]
    [InlineData("api/connection_test")]
    [InlineData("api/get_price_types")]
    [InlineData("api/get_stores")]
    public async Task InfobaseRequestsNeedTheSettingsPageCredentials(string path)
    {
        var body = Database("ERP", "УправлениеПредприятием", "2.5.1.1");
        // Both a request with no Authorization header and one with the right user but a wrong
        // password must be refused, for each of the three endpoints.
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.Send(HttpMethod.Post, path, body)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await _server.Send(HttpMethod.Post, path, body, "admin", "wrong")).StatusCode);
    }

    [Fact]
    public async Task ConnectionTestAnswersOkOrTheReason()
    {
        var ok = await Send("api/connection_test", Database("ERP", "УправлениеПредприятием", "2.5.1.1"));
        Assert.Equal(HttpStatusCode.OK, ok.StatusCode);

        // A connection string to a folder that does not exist must fail with 500 and a body naming
        // the path, so the reason reaches the settings page.
        var missing = await Send("api/connection_test", Database("File=\"/nonexistent\""));
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        Assert.Contains("/nonexistent", await missing.Content.ReadAsStringAsync());
    }

    [Theory]
    [InlineData("Buh", "БухгалтерияПредприятия", "3.0.1.1")]
    [InlineData("UT10", "УправлениеТорговлейДляБеларуси", "10.3.1.1")]
    [InlineData("TP7", "ТорговоеПредприятие7", "7.0.1.1")]
    [InlineData("Dalion", "ДАЛИОНТренд", "4.0.1.1")]
    [InlineData("Dalion", "ДАЛИОНУправлениеМагазиномЛайт", "1.0.1.1")]
    [InlineData("ERP", "КомплекснаяАвтоматизация", "2.5.1.1")]
    public async Task PriceTypesComeFromTheConfigurationsCatalog(string set, string name, string version)
    {
        var answer = await _server.Post("api/get_price_types", Database(set, name, version), "admin", "admin");
        // Compact serialization makes the comparison exact: one entry, keyed by the shared price
        // type id.
        Assert.Equal($"{{\"{Ids.PriceType}\":\"Розничная\"}}", answer["priceTypes"]!.ToString(Formatting.None));
    }

    [Fact]
    public async Task UnsupportedConfigurationIsNamedInTheRefusal()
    {
        var response = await Send("api/get_price_types", Database("ERP", "Склад", "1.0.1.1"));
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        // Infobase writes the name as both name and synonym, which is why the configuration
        // appears twice in the message.
        Assert.Equal("Конфигурация \"Склад\" (Склад) не поддерживается!", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Some configurations put an entry under the empty key ahead of the store, so the store can
    /// stay unset; the last two cases list the store alone.
    /// </summary>
    [Theory]
    [InlineData("Retail3", "УправлениеНебольшойФирмой", "1.6.1.1", "{\"\":\"Не задан\"," + Store + "}")]
    [InlineData("Retail3", "Розница", "3.0.1.1", "{\"\":\"Не задан\"," + Store + "}")]
    [InlineData("Retail2", "Розница", "2.3.1.1", "{\"\":\"Не задан\"," + Store + "}")]
    [InlineData("UT", "УправлениеТорговлей", "11.5.1.1", "{\"\":\"Не задан\"," + Store + "}")]
    [InlineData("Dalion", "ДАЛИОНТренд", "4.0.1.1", "{" + Store + "}")]
    [InlineData("TP7", "ТорговоеПредприятие7", "7.0.1.1", "{" + Store + "}")]
    public async Task StoresComeFromTheConfigurationsCatalog(string set, string name, string version, string stores)
    {
        var answer = await _server.Post("api/get_stores", Database(set, name, version), "admin", "admin");
        Assert.Equal(stores, answer["stores"]!.ToString(Formatting.None));
    }

    [Theory]
    [InlineData("Buh", "БухгалтерияПредприятия", "3.0.1.1")]
    [InlineData("Retail2", "Розница", "4.0.1.1")]
    public async Task StoresAreRefusedWhereTheConfigurationHasNone(string set, string name, string version)
    {
        var response = await Send("api/get_stores", Database(set, name, version));
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Выбор Склада/Магазина не поддерживается в этой конфигурации!", await response.Content.ReadAsStringAsync());
    }
}
