/*
 * Looks up a product by barcode in the 1C database through the shared _1CConn connection. It joins
 * the latest prices of the configured price type to the barcode register and returns the name, the
 * price and, optionally, the description as strings.
 */
using System;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;

namespace PriceChecker1CServer
{
    public partial class Program
    {

        static void GetProductInfoBUH3(String barcode,
            out String name,
            out String price,
            out String image,
            out String description,
            out String quantity)
        {
            // Every output starts empty, so image and quantity always come back empty.
            name = "";
            price = "";
            image = "";
            description = "";
            quantity = "";

            dynamic query = _1CConn.NewObject("Запрос");
            query.Текст = @"
            ВЫБРАТЬ Цены.Номенклатура,
	                Цены.Цена
                 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены
	     СОЕДИНЕНИЕ РегистрСведений.ШтрихкодыНоменклатуры КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
                ГДЕ Цены.ТипЦен = &ВидЦены И Штрих.Штрихкод = &Штрихкод";

            // The GUID string from settings is turned into a price-type catalog reference before
            // it is bound as a query parameter.
            var priceTypeUuid = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
            var priceType = _1CConn.Справочники.ТипыЦенНоменклатуры.ПолучитьСсылку(priceTypeUuid);
            query.Параметры.Вставить("ВидЦены", priceType);
            query.Параметры.Вставить("Штрихкод", barcode);

            var selection = query.Выполнить().Выбрать();
            // Only the first matching row is read, even if several rows match.
            if (selection.Следующий() == true)
            {
                name = _1CConn.String(selection.Номенклатура) ?? "";
                price = _1CConn.String(selection.Цена) ?? "";
                // Puts the price in plain decimal form: "1 234,50" with a non-breaking space
                // becomes "1234.50".
                price = price.Replace(",", ".").Replace("\u00a0", "");
                if (Settings.ShowProductInfo)
                {
                    description = _1CConn.String(selection.Номенклатура.Описание) ?? "";
                }
                if (Settings.ShowProductQuantity)
                {
                }
            }
            else
                throw new Exception("Товар не найден!");
        }


    }
}
