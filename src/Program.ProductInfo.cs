/*
 * Looks up a product by barcode in a connected 1C database and returns its name, price, currency,
 * image, description and quantity. GetProductInfo holds a shared lock for each lookup, connects,
 * reads the configuration metadata through Get1CConfigurationInfo and passes the barcode to a
 * lookup method chosen by configuration name and major version. Afterwards it either disconnects
 * at once or schedules a disconnect on the shared timer. GetSkuAndWeight and SumQuantity are
 * helpers for splitting weight barcodes and adding up per-warehouse balances.
 */
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using PriceChecker1CServer.Code;
using PriceChecker1CServer.Models;
using System;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;
using Directory = System.IO.Directory;
using File = System.IO.File;
using PriceChecker1CServer.Services;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        /// <summary>
        /// Returns "" on success or the exception message on failure, so callers must test the
        /// return value rather than the out values. The out values are cleared first, so on failure
        /// they are all "", and the ERP and КА branches leave description and quantity as "".
        /// </summary>
        public static string GetProductInfo(string barcode,
            out string name,
            out string price,
            out string currency,
            out string image,
            out string description,
            out string quantity)
        {
            // Every lookup runs under _lock, so only one request at a time uses the shared
            // connection and the shared timer.
            lock (_lock)
            {
                name = "";
                price = "";
                image = "";
                currency = "";
                description = "";
                quantity = "";

                try
                {
                    Connect();

                    // The tuple holds the short configuration key, major version, minor version
                    // and currency symbol; only the key, major version and currency are used here.
                    var currConf = Get1CConfigurationInfo(_1CConn);
                    currency = currConf.Item4;

                    if (Settings.ServerLogDebug)
                    {
                        Logger.Debug($"{currConf.Item1} {currConf.Item2}.{currConf.Item3} {currConf.Item4} {barcode}", 1);
                    }

                    if (currConf.Item1 == "Розница" && currConf.Item2 == 2)
                    {
                        GetProductInfoRetail2(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "Розница" && currConf.Item2 == 3)
                    {
                        GetProductInfoRetail3(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "УНФ")
                    {
                        GetProductInfoUNF(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "УТ" && (currConf.Item2 == 3 || currConf.Item2 == 11))
                    {
                        // УТ 3 and УТ 11 share one method, and the flag tells it which version it
                        // is querying.
                        GetProductInfoUT3_11(barcode, currConf.Item2 == 3, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "УТ" && currConf.Item2 == 10)
                    {
                        GetProductInfoUT10(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "Бух" && currConf.Item2 == 3)
                    {
                        GetProductInfoBUH3(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "ERP")
                    {
                        GetProductInfoERP2(barcode, out name, out price, out image);
                    }
                    else if (currConf.Item1 == "КА")
                    {
                        GetProductInfoKA2(barcode, out name, out price, out image);
                    }
                    else if (currConf.Item1 == "ТП7")
                    {
                        GetProductInfoTP7(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "ДАЛИОНТренд")
                    {
                        GetProductInfoDalion4(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else if (currConf.Item1 == "ДАЛИОНУправлениеМагазиномЛайт")
                    {
                        GetProductInfoDalionStoreLight(barcode, out name, out price, out image, out description, out quantity);
                    }
                    else
                    {
                        // Get1CConfigurationInfo already rejects unknown names, so this branch is
                        // reached by a known configuration with an unsupported major version, such
                        // as Розница 1 or Бух 2.
                        throw new Exception("Конфигурация не поддерживается!");
                    }
                }
                catch (Exception e)
                {
                    Logger.Error(e.Message + "\n" + e.StackTrace, 1);
                    return e.Message;
                }
                finally
                {
                    // With a timeout set, the connection stays open between requests. Each request
                    // disposes the pending timer and starts a new one, so the disconnect happens
                    // DBTimeout seconds after the last lookup.
                    if (Settings.DBTimeout > 0)
                    {
                        _timer?.Dispose();
                        // The infinite period makes the timer fire only once. Its callback runs on
                        // a pool thread without taking _lock.
                        _timer = new Timer((_) =>
                        {
                            _timer?.Dispose();
                            _timer = null;

                            Disconnect();
                        }, null, TimeSpan.FromSeconds(Settings.DBTimeout), Timeout.InfiniteTimeSpan);
                    }
                    else
                    {
                        Disconnect();
                    }

                    // Фикс утечки оперативки
                    GC.Collect();
                    // Waiting for finalizers and collecting again reclaims the objects whose
                    // finalizers ran during the first collection.
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
            }

            return ""; // Удачное окончание
        }

        /// <summary>
        /// Reads the metadata synonym, internal name and version. The regional variants of each
        /// configuration map to one short key, and any other name throws with the synonym and name
        /// in the message.
        /// </summary>
        private static (string, int, int, string) Get1CConfigurationInfo(dynamic conn)
        {
            // Получение информации о конфигурации 1с (если не подходит - выход с ошибкой)

            var name = (string)conn.Метаданные.Синоним;
            var configNameEN = (string)conn.Метаданные.Имя;
            var configVersion = (string)conn.Метаданные.Версия;

            string configName = "";
            if (configNameEN == "Розница" ||
                configNameEN == "РозницаДляКазахстана" ||
                configNameEN == "РозницаДляБеларуси")
            {
                configName = "Розница";
            }
            else if (configNameEN == "УправлениеНебольшойФирмой" ||
                     configNameEN == "УправлениеНебольшойФирмойДляКазахстана" ||
                     configNameEN == "УправлениеНебольшойФирмойДляБеларуси")
            {
                configName = "УНФ";
            }
            else if (configNameEN == "УправлениеТорговлей" ||
                     configNameEN == "УправлениеТорговлейДляКазахстана" ||
                     configNameEN == "УправлениеТорговлейДляБеларуси")
            {
                configName = "УТ";
            }
            else if (configNameEN == "БухгалтерияПредприятия" ||
                     configNameEN == "БухгалтерияДляКазахстана")
            {
                configName = "Бух";
            }
            else if (configNameEN == "КомплекснаяАвтоматизация" ||
                     configNameEN == "КомплекснаяАвтоматизацияДляКазахстана")
            {
                configName = "КА";
            }
            else if (configNameEN == "УправлениеПредприятием" ||
                     configNameEN == "УправлениеПредприятиемДляКазахстана")
            {
                configName = "ERP";
            }
            else if (configNameEN == "ТорговоеПредприятие7")
            {
                configName = "ТП7";
            }
            else if (configNameEN == "ДАЛИОНТренд")
            {
                configName = "ДАЛИОНТренд";
            }
            else if (configNameEN == "ДАЛИОНУправлениеМагазиномЛайт")
            {
                configName = "ДАЛИОНУправлениеМагазиномЛайт";
            }
            else
            {
                throw new Exception($"Конфигурация \"{name}\" ({configNameEN}) не поддерживается!");
            }

            var versionParts = configVersion.Split(".");
            int major = 0;
            int minor = 0;

            if (versionParts.Length >= 4)
            {
                int.TryParse(versionParts[0], out major);
                int.TryParse(versionParts[1], out minor);
            }

            // The currency symbol comes from the regional suffix of the internal name; all other
            // names get rubles.
            string валюта = "₽";

            if (configNameEN.Contains("ДляКазахстана"))
            {
                валюта = "₸";
            }
            else if (configNameEN.Contains("ДляБеларуси"))
            {
                валюта = "Br";
            }

            return (configName, major, minor, валюта);
        }

        /// <summary>
        /// Splits a weight barcode into an item code and a weight in kilograms. Anything null,
        /// empty or shorter than 12 characters gives (0, 0).
        /// </summary>
        private static (int sku, double weight) GetSkuAndWeight(string barcode)
        {
            if (string.IsNullOrEmpty(barcode) || barcode.Length < 12)
            {
                return (0, 0);
            }

            // Characters 2 to 6 are the item code. For "2212345001500" that is "12345", so the sku
            // is 12345; text that does not parse gives 0.
            int.TryParse(barcode.Substring(2, 5), out int sku);

            int.TryParse(barcode.Substring(7, 5), out int weightInt);
            // Characters 7 to 11 are grams, so "00150" gives 150 / 1000.0 = 0.15.
            double weight = weightInt / 1000.0;

            return (sku, weight);
        }

        /// <summary>
        /// The selection must already be on its first row, because its Quantity is read before
        /// Следующий is called. When the method returns, the selection has been read to its end.
        /// </summary>
        private static dynamic SumQuantity(dynamic selection)
        {
            // The balance of the current row and of every row after it: a balance query without a
            // store gives a row for each warehouse.
            dynamic total = selection.Quantity;
            while (selection.Следующий() == true)
            {
                // The total stays dynamic, so the addition uses whatever numeric type the 1C row
                // returns.
                total += selection.Quantity;
            }
            return total;
        }
    }
}
