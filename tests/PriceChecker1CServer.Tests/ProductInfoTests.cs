/*
 * Posts barcodes to /api/get_product_info on servers started from Server.Settings, which selects a
 * configuration by infobase set, name and version and turns every display option on. Each answer
 * is checked as JSON: result 0 with a product object on success, or -1 with a message. In
 * EachConfiguration every success carries all six product fields, and an empty string stands for a
 * field the configuration does not read. Later tests change single settings to check store
 * handling, API credentials, connection reuse and the debug log.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace PriceChecker1CServer.Tests;

/// <summary>POST /api/get_product_info through each configuration's branch and the 1C stand-in.</summary>
public class ProductInfoTests
{
    /// <summary>
    /// Barcode of the product every test infobase holds; FailureAnswersItsMessage reuses it where
    /// the configuration or store, not the product, must cause the failure.
    /// </summary>
    private const string Barcode = "4600000000017";
    /// <summary>
    /// Picture exactly as the lookup answers it, compared as a whole string and searched for in the
    /// log.
    /// </summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC";

    /// <summary>
    /// Starts a server for a single lookup and stops it, so each lookup connects afresh.
    /// </summary>
    private static async Task<JObject> Lookup(JObject settings, string barcode)
    {
        using var server = new Server(settings);
        return await server.Post("api/get_product_info", new { barcode });
    }

    /// <summary>
    /// The three flags say which of image, description and quantity each configuration returns; the
    /// currency symbol differs by configuration.
    /// </summary>
    [Theory]
    [InlineData("Retail2", "РозницаДляБеларуси", "2.3.1.1", "Br", true, true, true)]
    [InlineData("Retail3", "Розница", "3.0.1.1", "₽", true, true, true)]
    [InlineData("Retail3", "УправлениеНебольшойФирмой", "1.6.1.1", "₽", true, true, true)]
    [InlineData("UT", "УправлениеТорговлей", "11.5.1.1", "₽", true, true, true)]
    [InlineData("UT", "УправлениеТорговлейДляКазахстана", "3.4.1.1", "₸", true, true, true)]
    [InlineData("UT10", "УправлениеТорговлей", "10.3.1.1", "₽", true, true, true)]
    [InlineData("Buh", "БухгалтерияПредприятия", "3.0.1.1", "₽", false, true, false)]
    [InlineData("ERP", "УправлениеПредприятием", "2.5.1.1", "₽", false, false, false)]
    [InlineData("ERP", "КомплекснаяАвтоматизацияДляКазахстана", "2.4.1.1", "₸", false, false, false)]
    [InlineData("TP7", "ТорговоеПредприятие7", "7.0.1.1", "₽", true, false, true)]
    [InlineData("Dalion", "ДАЛИОНТренд", "4.0.1.1", "₽", true, true, true)]
    [InlineData("Dalion", "ДАЛИОНУправлениеМагазиномЛайт", "1.0.1.1", "₽", false, false, true)]
    public async Task EachConfigurationAnswersTheFieldsItReads(string set, string name, string version, string currency, bool image, bool info, bool quantity)
    {
        var answer = await Lookup(Server.Settings(set, name, version), Barcode);
        // The price comes back as the string "1234.5", with no trailing zero.
        Assert.Equal(0, (int)answer["result"]!);
        // JObject equality compares every property, so an extra or missing field fails the test.
        Assert.Equal(new JObject
        {
            ["name"] = "Молоко",
            ["price"] = "1234.5",
            ["currency"] = currency,
            ["image"] = image ? Png : "",
            ["info"] = info ? "Пастеризованное" : "",
            ["quantity"] = quantity ? "Остаток: 24" : "",
        }, answer["product"]);
    }

    [Theory]
    [InlineData("Retail2", "Розница", "2.3.1.1")]
    [InlineData("Retail3", "Розница", "3.0.1.1")]
    [InlineData("Retail3", "УправлениеНебольшойФирмой", "1.6.1.1")]
    [InlineData("UT", "УправлениеТорговлей", "11.5.1.1")]
    [InlineData("UT10", "УправлениеТорговлей", "10.3.1.1")]
    public async Task WeightBarcodePricesTheWeightReadFromIt(string set, string name, string version)
    {
        // Item code 12345, 1001 g of a product at 250 a kilogram: a money amount, though the
        // product in binary is 250.24999999999997.
        var answer = await Lookup(Server.Settings(set, name, version), "2112345010010");
        // The name is found through the item code inside the barcode, not through the whole
        // barcode.
        Assert.Equal("Сыр", (string?)answer["product"]!["name"]);
        // 1.001 kg at 250 must come back rounded to two decimals as "250.25".
        Assert.Equal("250.25", (string?)answer["product"]!["price"]);
    }

    /// <summary>
    /// The cases are an unknown barcode, a Retail2 version the lookup does not support, and TP7
    /// without a store. Unlike the configurations in QuantityWithoutAStoreSumsAllStores, TP7 cannot
    /// leave the store empty.
    /// </summary>
    [Theory]
    [InlineData("ERP", "УправлениеПредприятием", "2.5.1.1", Ids.Store, "999", "Товар не найден!")]
    [InlineData("Retail2", "Розница", "4.0.1.1", Ids.Store, Barcode, "Конфигурация не поддерживается!")]
    [InlineData("TP7", "ТорговоеПредприятие7", "7.0.1.1", "", Barcode, "Не задан склад/магазин!")]
    public async Task FailureAnswersItsMessage(string set, string name, string version, string store, string barcode, string message)
    {
        var settings = Server.Settings(set, name, version);
        // The store is overwritten per case; an empty string means no store is chosen.
        settings["StoreId"] = store;
        var answer = await Lookup(settings, barcode);
        Assert.Equal(-1, (int)answer["result"]!);
        Assert.Equal(message, (string?)answer["message"]);
    }

    [Theory]
    [InlineData("Retail3", "Розница", "3.0.1.1")]
    [InlineData("Retail2", "Розница", "2.3.1.1")]
    [InlineData("UT", "УправлениеТорговлей", "11.5.1.1")]
    [InlineData("UT10", "УправлениеТорговлей", "10.3.1.1")]
    [InlineData("Dalion", "ДАЛИОНТренд", "4.0.1.1")]
    [InlineData("Dalion", "ДАЛИОНУправлениеМагазиномЛайт", "1.0.1.1")]
    public async Task QuantityWithoutAStoreSumsAllStores(string set, string name, string version)
    {
        var settings = Server.Settings(set, name, version);
        settings["StoreId"] = "";
        var answer = await Lookup(settings, Barcode);
        // With the store chosen the quantity is 24; without one, the same product shows 34, the
        // total over all stores.
        Assert.Equal("Остаток: 34", (string?)answer["product"]!["quantity"]);
    }

    [Fact]
    public async Task ApiCredentialsAreRequiredWhenSet()
    {
        // The other tests send no credentials and still succeed, so the API stays open until
        // APIUser and APIPassword are set.
        var settings = Server.Settings("ERP", "УправлениеПредприятием", "2.5.1.1");
        settings["APIUser"] = "terminal";
        settings["APIPassword"] = "secret";
        using var server = new Server(settings);
        var refused = await server.Send(HttpMethod.Post, "api/get_product_info", new { barcode = Barcode }, "terminal", "wrong");
        // A wrong password is refused with 401 rather than with an answer of result -1.
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        var answer = await server.Post("api/get_product_info", new { barcode = Barcode }, "terminal", "secret");
        Assert.Equal("Молоко", (string?)answer["product"]!["name"]);
    }

    [Fact]
    public async Task ConnectionIsKeptBetweenLookupsAndReleasedWhenIdle()
    {
        var settings = Server.Settings("ERP", "УправлениеПредприятием", "2.5.1.1");
        // The connection timeout is cut to 1 so that the idle release happens within the 2.5 s
        // wait below.
        settings["DBTimeout"] = 1;
        using var server = new Server(settings);
        await server.Post("api/get_product_info", new { barcode = Barcode });
        await server.Post("api/get_product_info", new { barcode = "999" });
        // Exactly one "succeeded" line for two lookups shows that the second lookup, for an
        // unknown barcode, reused the first connection.
        Assert.Single(server.Log().Split('\n'), line => line.Contains("succeeded"));
        Assert.DoesNotContain("Disconnect from", server.Log());
        await Task.Delay(2500);
        // The release appears only after the idle wait, not at the end of a lookup.
        Assert.Contains("Disconnect from", server.Log());
    }

    [Fact]
    public async Task DebugLogHidesAuthorizationAndShortensThePicture()
    {
        var settings = Server.Settings("UT", "УправлениеТорговлей", "11.5.1.1");
        // With debug logging on, the log holds request headers and the answer body.
        settings["ServerLogDebug"] = true;
        using var server = new Server(settings);
        // Credentials are sent although none are configured, so an Authorization header reaches
        // the log; the request still succeeds.
        var answer = await server.Post("api/get_product_info", new { barcode = Barcode }, "someone", "password");
        Assert.Equal(Png, (string?)answer["product"]!["image"]);
        var log = server.Log();
        Assert.Contains("Authorization: <hidden>", log);
        // The logged picture keeps only its start and end around "...", while the answer itself
        // carries it whole.
        Assert.Contains("\"Image\": \"iVBORw0KGgoAAAA...AAAAElFTkSuQmCC\"", log);
        Assert.DoesNotContain(Png, log);
        // Neither the full picture nor the password may appear anywhere in the log.
        Assert.DoesNotContain("password", log);
    }
}
