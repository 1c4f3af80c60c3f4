/*
 * Looks up a scanned barcode in a 1C database through a dynamic connection and returns the product
 * name, price, an optional image and an optional stock balance as strings. GetProductInfoTP7 runs
 * up to three queries in order: a price row matched by barcode, then the product's first attached
 * file, then its remaining stock when that setting is on. The later queries take the product from
 * the first query's row. Problems are reported by throwing rather than by returning blanks.
 */
using System.ServiceProcess;

namespace PriceChecker1CServer
{
    using System;

    using System.Text.Json;
    using System.Text.Json.Serialization;
    using Microsoft.AspNetCore.Builder;
    using Microsoft.AspNetCore.ResponseCompression;
    using Microsoft.AspNetCore.Http.Features;
    using Microsoft.AspNetCore.Localization;
    using Microsoft.AspNetCore.Hosting;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.FileProviders;
    using Microsoft.CSharp.RuntimeBinder;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Hosting.WindowsServices;

    using System.Security.Cryptography.X509Certificates;
    using Microsoft.AspNetCore.Server.Kestrel.Core;
    using Microsoft.Extensions.Configuration;
    using Microsoft.AspNetCore.Server.Kestrel.Https;


    public partial class Program
    {

        /// <summary>
        /// All out values start empty, and only the parts found in 1C get filled in.
        /// </summary>
        private static void GetProductInfoTP7(string barcode, out string name, out string price, out string image, out string description, out string quantity)
        {
            // The price query filters by store, so a blank store ID stops the lookup before any
            // query runs.
            if (string.IsNullOrWhiteSpace(Settings.StoreId))
            {
                throw new Exception("Не задан склад/магазин!");
            }

            name = "";
            price = "";
            image = "";
            description = "";
            quantity = "";

            // Reads the latest price records for the configured price type and store, and joins
            // them to the barcode catalog through the barcode's owner product.
            dynamic query = _1CConn.NewObject("Запрос"); 
                query.Текст =
                    @"ВЫБРАТЬ Штрих.Наименование КАК Штрихкод,
	                  Цены.Номенклатура,
	                  Цены.Цена
	               ИЗ РегистрСведений.ЦеныКомпании.СрезПоследних() КАК Цены
	   СОЕДИНЕНИЕ Справочник.Штрихкоды КАК Штрих ПО Цены.Номенклатура = Штрих.Владелец
	              ГДЕ Цены.ТипЦен = &ВидЦены И Цены.Склад = &Магазин И Штрих.Наименование = &Штрихкод";

                // The settings hold identifiers, which are turned into catalog references before
                // being passed as query parameters.
                dynamic priceType = _1CConn.Справочники.ТипыЦен.ПолучитьСсылку(_1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId));
                dynamic store = _1CConn.Справочники.Склады.ПолучитьСсылку(_1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId));
                query.Параметры.Вставить("ВидЦены", priceType);
                query.Параметры.Вставить("Магазин", store);
                query.Параметры.Вставить("Штрихкод", barcode);


            dynamic result = query.Выполнить().Выбрать();

            // Only the first matching row is read; any further rows are ignored.
            if (result.Следующий() == true)
            {                
                name = _1CConn.String(result.Номенклатура) ?? "";
              
                price = _1CConn.String(result.Цена) ?? "";
                // Converts 1C's localized number text, so "1 234,50" written with a non-breaking
                // space becomes "1234.50".
                price = price.Replace(",", ".").Replace("\u00A0", "");      
               
                
                // Reusing the query variable is fine because the price row is still held in
                // result, which the next steps read.
                query = _1CConn.NewObject("Запрос"); 
                query.Текст = "ВЫБРАТЬ\t" +
                                  "ПЕРВЫЕ 1 Ссылка " +
                              "ИЗ Справочник.НоменклатураПрисоединенныеФайлы " +
                              "ГДЕ ВладелецФайла = &Владелец " +
                                "И НЕ ПометкаУдаления";

                query.Параметры.Вставить("Владелец", result.Номенклатура.Ссылка);
                dynamic queryResult = query.Выполнить().Выбрать();
                // The image stays empty when the product has no attached file that lacks a
                // deletion mark.
                if (queryResult.Следующий() == true)
                {
                    dynamic fileData = _1CConn.РаботаСФайлами.ДвоичныеДанныеФайла(queryResult.Ссылка);
                    image = _1CConn.Base64Строка(fileData);
                }

                if(Settings.ShowProductQuantity)
                {                   
                    query = _1CConn.NewObject("Запрос");
                    if(!string.IsNullOrWhiteSpace(Settings.StoreId))
                    {
                        dynamic storeRef = _1CConn.Справочники.Склады.ПолучитьСсылку(_1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId));
                        query.Текст =
                              "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ОстаткиНоменклатуры.Остатки(, Номенклатура = &Номенклатура И Склад = &Склад) КАК ТоварыНаСкладахОстатки";

                        query.Параметры.Вставить("Склад", storeRef);
                    }
                    else
                    {
                        query.Текст =
                              "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ОстаткиНоменклатуры.Остатки(, Номенклатура = &Номенклатура) КАК ТоварыНаСкладахОстатки";
                    }
                    query.Параметры.Вставить("Номенклатура", result.Номенклатура);

                    // Overwrites result, so the price row can no longer be read after this line.
                    result = query.Выполнить().Выбрать();

                    // With no balance row the text is "Остаток: 0"; otherwise it is the 1C string
                    // of the balance, such as "Остаток: 5".
                    quantity =  "Остаток: " + (result.Следующий() == true ? _1CConn.String(result.Quantity) ?? "" : "0");

                }
            }
            else
            {
                // Reached when no price row matches this barcode, store and price type.
                throw new Exception("Товар не найден!");
            }
        }
    }
}
