/*
 * Hosts an ASP.NET Core admin page and a set of JSON POST endpoints over the shared static state
 * in Program: Program.Settings, CheckAuth, GetConnectionString and the 1C lookup helpers.
 * IndexModel shows and edits the settings behind HTTP Basic credentials. The configuration
 * endpoints (connection test, price types, stores) take a platform and database credentials from
 * the request body and query through Program. The product endpoint answers barcode lookups with
 * the saved settings. Each endpoint follows the same order: optional debug log of the request,
 * auth check, work, optional debug log of the response, and any exception becomes a 500 carrying
 * the exception message.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Mvc.Controllers;


namespace PriceChecker1CServer
{
    public partial class Program
    {
    }    
}



////////////////////////////Pages////////////////////
namespace PriceChecker1CServer.Pages
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.RazorPages;
    
    /// <summary>
    /// Page model whose GET handler does no work and performs no credential check before the page
    /// renders.
    /// </summary>
    public class CheckModel : PageModel
    {
        public void OnGet()
        {
        }
    }

    /// <summary>
    /// Settings page model; each property reads Program.Settings on every access, so the page
    /// always shows the values current when it renders.
    /// </summary>
    public class IndexModel : PageModel
    {
        public List<string> Platforms => Program.Platforms;

        public string Platform => Program.Settings.Platform;
        public string DBPath => Program.Settings.DBPath;
        public string DBUser => Program.Settings.DBUser;
        public string DBPassword => Program.Settings.DBPassword;
        public int DBTimeout => Program.Settings.DBTimeout;
        public string PriceTypeId => Program.Settings.PriceTypeId;
        /// <summary>
        /// An empty stored name is replaced by a fixed placeholder label for the selection button;
        /// the stored value itself stays empty.
        /// </summary>
        public string PriceTypeName => (Program.Settings.PriceTypeName != "") ? Program.Settings.PriceTypeName : "Выбрать";
        public string StoreId => Program.Settings.StoreId;
        public string StoreName => (Program.Settings.StoreName != "") ? Program.Settings.StoreName : "Выбрать";
        public bool ProcessWeightBarcode => Program.Settings.ProcessWeightBarcode;
        public bool ShowProductInfo => Program.Settings.ShowProductInfo;
        public bool ShowProductQuantity => Program.Settings.ShowProductQuantity;

        public string APIUser => Program.Settings.APIUser;
        public string APIPassword => Program.Settings.APIPassword;

        public int ServerPort => Program.Settings.ServerPort;
        public string ServerUser => Program.Settings.ServerUser;
        public string ServerPassword => Program.Settings.ServerPassword;
        public bool ServerLogDebug => Program.Settings.ServerLogDebug;

        /// <summary>
        /// The page is only served after CheckAuth accepts the request against the server
        /// credentials held in settings.
        /// </summary>
        public IActionResult OnGet()
        {
            if (!Program.CheckAuth(Request, Program.Settings.ServerUser, Program.Settings.ServerPassword))
            {
                Response.StatusCode = 401;
                // The Basic challenge header makes a browser show its login prompt instead of just
                // failing with the 401.
                Response.Headers.WWWAuthenticate = "Basic realm=\"Restricted\"";
                return Content("Unauthorized");
            }

            return Page();
        }

        /// <summary>
        /// The nullable value types let a missing form field arrive as null; an unchecked HTML
        /// checkbox is not posted at all, so its bool? is null and is stored as false below.
        /// </summary>
        public IActionResult OnPost(
            string platform,
            string dbPath, string dbUser, string dbPassword, int? dbTimeout,
            string priceTypeId, string priceTypeName, string storeId, string storeName,
            bool? processWeightBarcode, 
            bool? showProductInfo, 
            bool? showProductQuantity,
            string apiUser, string apiPassword,
            int? serverPort, string serverUser, string serverPassword, bool? serverLogDebug)
        {
            // The same credential check as OnGet, run before any input is looked at, so an
            // unauthenticated post cannot change settings.
            if (!Program.CheckAuth(Request, Program.Settings.ServerUser, Program.Settings.ServerPassword))
            {
                Response.StatusCode = 401;
                Response.Headers.WWWAuthenticate = "Basic realm=\"Restricted\"";
                return Content("Unauthorized");
            }

            // Required fields are checked in this order and the first failure returns 400 with its
            // message; none of the settings have been touched yet at that point.
            if (string.IsNullOrWhiteSpace(platform))
            {
                return BadRequest("Не выбрана платформа!");
            }

            if (string.IsNullOrWhiteSpace(dbPath))
            {
                return BadRequest("Не указан путь к базе данных!");
            }

            if (string.IsNullOrWhiteSpace(priceTypeId) || string.IsNullOrWhiteSpace(priceTypeName))
            {
                return BadRequest("Не указан вид цены!");
            }

            if (string.IsNullOrWhiteSpace(serverUser))
            {
                return BadRequest("Не указано имя пользователя для доступа к серверу!!");
            }

            if (string.IsNullOrWhiteSpace(serverPassword))
            {
                return BadRequest("Не указан пароль пользователя для доступа к серверу!");
            }

            // Program.Disconnect runs before any setting is replaced, so it acts while
            // Program.Settings still holds the old values.
            Program.Disconnect();

            // The "?? \"\"" fallbacks keep every stored string non-null, which the != ""
            // comparisons elsewhere in this file depend on.
            Program.Settings.Platform = platform ?? "";
            Program.Settings.DBPath = dbPath ?? "";
            Program.Settings.DBUser = dbUser ?? "";
            Program.Settings.DBPassword = dbPassword ?? "";
            Program.Settings.PriceTypeId = priceTypeId ?? "";
            Program.Settings.PriceTypeName = priceTypeName ?? "";
            Program.Settings.StoreId = storeId ?? "";
            Program.Settings.StoreName = storeName ?? "";
            Program.Settings.ProcessWeightBarcode = processWeightBarcode ?? false;
            Program.Settings.ShowProductInfo = showProductInfo ?? false;
            Program.Settings.ShowProductQuantity = showProductQuantity ?? false;
            // A blank or unparsable timeout binds as null and falls back to the default from
            // _Settings.
            Program.Settings.DBTimeout = dbTimeout ?? Program._Settings.DefaultDBTimeout;

            Program.Settings.APIUser = apiUser ?? "";
            Program.Settings.APIPassword = apiPassword ?? "";

            Program.Settings.ServerPort = serverPort ?? Program._Settings.DefaultServerPort;
            Program.Settings.ServerUser = serverUser ?? Program._Settings.DefaultServerUser;
            Program.Settings.ServerPassword = serverPassword ?? Program._Settings.DefaultServerPassword;
            Program.Settings.ServerLogDebug = serverLogDebug ?? false;

            // Settings are saved only after every field has been assigned, so the save sees one
            // complete set of values.
            Program.SaveSettings();

            // Redirecting after the post makes the browser reload the page with a GET, which
            // re-reads the saved settings and avoids resubmitting the form on refresh.
            return RedirectToPage();
        }
    }

}
////////////////////////////Controllers////////////////////
namespace PriceChecker1CServer.Controllers
{
    using Microsoft.AspNetCore.Mvc;

    /// <summary>
    /// Checks whether a 1C database can be opened with the platform and credentials given in the
    /// request, not with the saved settings.
    /// </summary>
    [Route("api/connection_test")]
    [ApiController]
    public class ConnectionTestController : ControllerBase
    {
        [HttpPost]
        public ActionResult<string> ConnectionTest(ConnectionTestRequest request)
        {
            try
            {
                #pragma warning disable CS8602
                    
                // The debug log writes a placeholder when an Authorization header is present
                // rather than the header value, followed by the request as indented JSON.
                if (Program.Settings.ServerLogDebug)
                {
                    var text = "";
                    if (Request.Headers.TryGetValue("Authorization", out var authorization))
                    {
                        text = "Authorization: <hidden>" + "\r\n";
                    }
                    text = text + JSON.Serialize(request, true);
                    Logger.Debug(text);
                }

                // Configuration endpoints use the server (admin) credentials, not the API
                // credentials used for product lookups.
                if (!Program.CheckAuth(Request, Program.Settings.ServerUser, Program.Settings.ServerPassword))
                {
                    return Unauthorized();
                }
                
                // The test runs in a child copy of this same executable, started with the
                // -Test1CConnector flag and the connection string as arguments; only its standard
                // error is captured.
                var startInfo = new ProcessStartInfo
                {
                    FileName = Environment.ProcessPath,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardErrorEncoding = System.Text.Encoding.UTF8,
                };
                startInfo.ArgumentList.Add("-Test1CConnector");
                startInfo.ArgumentList.Add(request.Platform);
                startInfo.ArgumentList.Add(Program.GetConnectionString(request.DbPath, request.DbUser, request.DbPassword));
                
                using var process = Process.Start(startInfo);
                // Standard error is read to the end before WaitForExit; waiting first could
                // deadlock if the child fills the pipe buffer while nothing reads it.
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code is turned into an exception carrying the child's error
                // text, so the catch below returns it to the caller as a 500 body.
                if (process.ExitCode != 0)
                {
                    throw new Exception(error);
                }
                
                // Success is an empty 200 body; callers treat any 200 as a passed test.
                return Ok("");
            }
            catch (Exception ex)
            {
                // The stack trace goes only to the log; the client receives just the message.
                Logger.Error($"{ex.Message}\n{ex.StackTrace}");
                return StatusCode(500, ex.Message);
            }
        }
    }

    /// <summary>
    /// Lists price types from the database named in the request, so the admin page can offer them
    /// for selection before settings are saved.
    /// </summary>
    [Route("api/get_price_types")]
    [ApiController]
    public class GetPriceTypesController : ControllerBase
    {
        [HttpPost]
        public ActionResult<GetPriceTypesResponse> GetPriceTypes(GetPriceTypesRequest request)
        {
            try
            {
                #pragma warning disable CS8602
                    
                if (Program.Settings.ServerLogDebug)
                {
                    var text = "";
                    if (Request.Headers.TryGetValue("Authorization", out var authorization))
                    {
                        text = "Authorization: <hidden>" + "\r\n";
                    }
                    text = text + JSON.Serialize(request, true);
                    Logger.Debug(text);
                }

                if (!Program.CheckAuth(Request, Program.Settings.ServerUser, Program.Settings.ServerPassword))
                {
                    return Unauthorized();
                }
                
                // GetConnectionString builds the connection string from the request's path, user
                // and password.
                var priceTypes = Program.GetPriceTypes(request.Platform, Program.GetConnectionString(request.DbPath, request.DbUser, request.DbPassword));
                var response = new GetPriceTypesResponse
                {
                    PriceTypes = priceTypes,
                };

                if (Program.Settings.ServerLogDebug)
                {
                    Logger.Debug(JSON.Serialize(response, true));
                }
                
                return Ok(response);
            }
            catch (Exception ex)
            {
                // Only the message is logged here, unlike the connection test and product
                // endpoints, which also log the stack trace.
                Logger.Error($"{ex.Message}");
                return StatusCode(500, ex.Message);
            }
        }
    }

    /// <summary>
    /// Barcode lookup endpoint; unlike the others it works from the saved settings rather than from
    /// connection details in the request.
    /// </summary>
    [ApiController]
    [Route("api/get_product_info")]
    public class GetProductInfoController : ControllerBase
    {
        [HttpPost]
        public ActionResult<BarcodeResponse> Post(BarcodeRequest request)
        {
            try
            {
                #pragma warning disable CS8602

                if (Program.Settings.ServerLogDebug)
                {
                    var text = "";
                    if (Request.Headers.TryGetValue("Authorization", out var authorization))
                    {
                        text = "Authorization: <hidden>" + "\r\n";
                    }
                    text = text + JSON.Serialize(request, true);
                    Logger.Debug(text);
                }

                // API credentials are enforced only when both APIUser and APIPassword are
                // non-empty; if either is empty, any caller is served without a check.
                if (Program.Settings.APIUser != "" && Program.Settings.APIPassword != "")
                {
                    if (!Program.CheckAuth(Request, Program.Settings.APIUser, Program.Settings.APIPassword))
                    {
                        Logger.Debug("Unauthorized");
                        return Unauthorized();
                    }
                }

                // GetProductInfo returns an empty string on success and fills the out values; a
                // non-empty string is the text returned to the client.
                var message = Program.GetProductInfo(request.Barcode, out string name, out string price, out string currency, out string image, out string info, out string quantity);

                // Result stays -1 with a null Product unless the message is empty; for example, an
                // unknown barcode gives Result -1, its message and no Product, still with HTTP
                // 200.
                var result = -1;
                BarcodeResponse.ProductInfo product = null;
                
                if (message == "")
                {
                    result = 0;
                    product = new BarcodeResponse.ProductInfo
                    {
                        Name = name,
                        Price = price,
                        Image = image,
                        Currency = currency,
                        Info = info,
                        Quantity = quantity,
                    };
                }
                
                var response = new BarcodeResponse
                {
                    Result = result,
                    Message = message,
                    Product = product
                };

                if (Program.Settings.ServerLogDebug)
                {
                    // The shortening is applied to log, a BarcodeResponse built from response,
                    // rather than to response itself; Image is passed through MiddleEllipsis with
                    // 30 so a long value does not flood the debug output.
                    var log = new BarcodeResponse(response);
                    if (log.Product != null)
                    {
                        if (log.Product.Image != "")
                        {
                            log.Product.Image = Program.MiddleEllipsis(log.Product.Image, 30);
                        }
                    }
                    Logger.Debug(JSON.Serialize(log, true));
                }

                return Ok(response);
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup become a 500 rather than a Result -1 body, so clients
                // must handle both forms of failure.
                Logger.Error($"{ex.Message}\n{ex.StackTrace}");
                return StatusCode(500, ex.Message);
            }
        }
    }
    
    /// <summary>
    /// Lists stores from the database named in the request, following the same sequence as the
    /// price-types endpoint: debug log, admin auth, query, debug log of the response.
    /// </summary>
    [Route("api/get_stores")]
    [ApiController]
    public class GetStoresController : ControllerBase
    {
        [HttpPost]
        public ActionResult<GetStoresResponse> GetStores(GetStoresRequest request)
        {
            try
            {
                #pragma warning disable CS8602
                    
                if (Program.Settings.ServerLogDebug)
                {
                    var text = "";
                    if (Request.Headers.TryGetValue("Authorization", out var authorization))
                    {
                        text = "Authorization: <hidden>" + "\r\n";
                    }
                    text = text + JSON.Serialize(request, true);
                    Logger.Debug(text);
                }

                if (!Program.CheckAuth(Request, Program.Settings.ServerUser, Program.Settings.ServerPassword))
                {
                    return Unauthorized();
                }
                
                // Like price types, the query uses the connection details from the request, so
                // stores can be fetched for a database that is not yet saved.
                var stores = Program.GetStores(request.Platform, Program.GetConnectionString(request.DbPath, request.DbUser, request.DbPassword));
                var response = new GetStoresResponse
                {
                    Stores = stores,
                };

                if (Program.Settings.ServerLogDebug)
                {
                    Logger.Debug(JSON.Serialize(response, true));
                }
                
                return Ok(response);
            }
            catch (Exception ex)
            {
                // As in GetPriceTypes, only the exception message is logged and returned with the
                // 500.
                Logger.Error($"{ex.Message}");
                return StatusCode(500, ex.Message);
            }
        }
    }
    
}
