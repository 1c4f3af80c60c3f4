/*
 * Looks up a product by barcode through the shared 1C connection _1CConn and returns its name,
 * price and, when Settings.ShowProductQuantity is on, a stock line, all as strings through out
 * parameters. A query on the latest slice of the prices register, joined to the barcodes register
 * and filtered by the price category from Settings.PriceTypeId, finds the product, and only its
 * first row is read. A second query then reads the remaining stock, narrowed to one warehouse when
 * Settings.StoreId is set. If no row matches, an exception is thrown instead of returning empty
 * values.
 */
using System;
using System.Runtime.Versioning;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting.WindowsServices;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        private static void GetProductInfoDalionStoreLight(string barcode, out string name, out string price, out string image, out string description, out string quantity)
        {
            // Every out value starts empty, so image and description, which nothing below fills,
            // still come back as empty strings.
            name = "";
            price = "";
            image = "";
            description = "";
            quantity = "";

            // The category reference is built from the GUID string in Settings.PriceTypeId and
            // becomes the &ВидЦены query parameter.
            dynamic priceTypeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
            dynamic Ссылка = _1CConn.Справочники.КатегорииЦен.ПолучитьСсылку(priceTypeId);
            dynamic Запрос = _1CConn.NewObject("Запрос");
            bool isWeightBarcode = false;
            double weight = 0d;
            if (!isWeightBarcode)
            {
                Запрос.Текст = @"
			ВЫБРАТЬ Цены.Номенклатура,
					Цены.Цена КАК Цена
				 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены  
         СОЕДИНЕНИЕ РегистрСведений.Штрихкоды КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
				ГДЕ Цены.КатегорияЦен = &ВидЦены И Штрих.Штрихкод = &Штрихкод";
                Запрос.Параметры.Вставить("ВидЦены", Ссылка);
                Запрос.Параметры.Вставить("Штрихкод", barcode);
            }

            dynamic Выборка = Запрос.Выполнить().Выбрать();

            if (Выборка.Следующий() == true)
            {
                name = _1CConn.String(Выборка.Номенклатура) ?? "";
                if (!isWeightBarcode)
                {
                    price = _1CConn.String(Выборка.Цена) ?? "";
                    // Normalizes the 1C-formatted number for the client; for example, "1 234,50"
                    // written with a non-breaking space becomes "1234.50".
                    price = price.Replace(",", ".").Replace("\u00A0", "");
                }
                else
                {
                    double weightPrice = Выборка.Цена * weight;
                    price = Math.Round(weightPrice, 2, MidpointRounding.AwayFromZero).ToString().Replace(",", ".").Replace("\u00A0", "");
                }
                
                if(Settings.ShowProductQuantity) {
                    dynamic ЗапросОстатков = _1CConn.NewObject("Запрос");
                    // A blank or whitespace StoreId means stock is counted across all warehouses.
                    if(!String.IsNullOrWhiteSpace(Settings.StoreId)) {
                        dynamic Склад = _1CConn.Справочники.Склады.ПолучитьСсылку(_1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId));
                        ЗапросОстатков.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ОстаткиНоменклатуры.Остатки(, Номенклатура = &Номенклатура И Склад = &Склад)";
                        ЗапросОстатков.Параметры.Вставить("Склад", Склад);
                    } else {
                        ЗапросОстатков.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ОстаткиНоменклатуры.Остатки(, Номенклатура = &Номенклатура)";
                    }
                    ЗапросОстатков.Параметры.Вставить("Номенклатура", Выборка.Номенклатура);
                    dynamic ВыборкаОстатков = ЗапросОстатков.Выполнить().Выбрать();
                    // If the stock query returns no row, the text reads "Остаток: 0"; otherwise
                    // the selection, already moved to its first row, is passed to SumQuantity.
                    quantity = "Остаток: " + (ВыборкаОстатков.Следующий() == true ? _1CConn.String(SumQuantity(ВыборкаОстатков)) ?? "" : "0" );
                }
            }
            else
            {
                // Callers get this exception rather than empty fields when the barcode is unknown
                // or has no price in the chosen category.
                throw new Exception("Товар не найден!");
            }
        }

    }
}
