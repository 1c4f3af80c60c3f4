/*
 * Looks up a product's name and price by barcode through the 1C connection in _1CConn, by running
 * a query that joins the latest price records to the barcode register for the price type set in
 * Settings.PriceTypeId.
 */
using PriceChecker1CServer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.HttpsPolicy;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Web;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        private static void GetProductInfoKA2(string barcode,out string name, out string price, out string image)
        {
            // Every output starts empty, and image is never set in this method, so callers always
            // receive an empty image.
            name = "";
            price = "";
            image = "";

            var Запрос = _1CConn.NewObject("Запрос");
            Запрос.Текст =
             @"
             ВЫБРАТЬ Штрих.Штрихкод,
	                 Цены.Номенклатура,
	                 Цены.Цена
	              ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены
          СОЕДИНЕНИЕ РегистрСведений.ШтрихкодыНоменклатуры КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
	             ГДЕ Цены.ВидЦены = &ВидЦены И Штрих.Штрихкод = &Штрихкод";

            // The configured identifier becomes a 1C unique identifier and then a reference to a
            // price-type catalog item, which the ВидЦены query parameter compares against.
            var ИдентификаторВидаЦен = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
            var ВидЦен = _1CConn.Справочники.ВидыЦен.ПолучитьСсылку(ИдентификаторВидаЦен);

            Запрос.Параметры.Вставить("ВидЦены", ВидЦен);

            Запрос.Параметры.Вставить("Штрихкод", barcode);

            var РезультатЗапроса = Запрос.Выполнить();
            var Выборка = РезультатЗапроса.Выбрать();

            // Only the first matching row is read, and any further rows are ignored.
            if (Выборка.Следующий() == true)
            {
                name = _1CConn.String(Выборка.Номенклатура) ?? "";
                price = _1CConn.String(Выборка.Цена) ?? "";
                price = price.Replace(",", ".").Replace("\u00A0","");
            }
            else
            {
                // When nothing matches this barcode and price type, an exception is thrown instead
                // of returning empty outputs.
                throw new Exception("Товар не найден!");
            }
        }
    }
}
