/*
 * Looks up a scanned barcode in the configuration reached through _1CConn and returns display
 * strings for name, price, image, description and stock. Barcodes starting with '2' may be weight
 * labels: if a configured prefix matches, the code splits out an SKU and weight and prices by
 * weight; otherwise it does an ordinary barcode lookup. One price query feeds all later steps, and
 * each extra lookup is skipped or switched by Settings flags.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using Microsoft.AspNetCore.Http;

namespace PriceChecker1CServer;

public partial class Program
{
    /// <summary>
    /// All out parameters start as empty strings, so any part that is switched off or not found
    /// comes back empty. An unknown product raises an exception instead of returning blanks.
    /// </summary>
    static void GetProductInfoRetail3(string barcode, out string name, out string price, out string image, out string description, out string quantity)
    {
        name = "";
        price = "";
        image = "";
        description = "";
        quantity = "";

        var isWeightBarcode = false;
        int sku = 0;
        double weight = 0;
        // The price type is resolved from its configured identifier once and used by both the
        // prefix query and the price query.
        dynamic priceTypeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
        dynamic priceType = _1CConn.Справочники.ВидыЦен.ПолучитьСсылку(priceTypeId);

        // Only barcodes starting with '2' are checked. With a prefix of 5, for example, only
        // barcodes starting with "25" count as weight labels.
        if (Settings.ProcessWeightBarcode && barcode.StartsWith('2'))
        {
            dynamic request2 = _1CConn.NewObject("Запрос");
            request2.Текст = "ВЫБРАТЬ ПрефиксВесовогоТовара ИЗ Справочник.ПравилаОбменаСПодключаемымОборудованиемOffline ГДЕ ВидЦеныНоменклатуры = &ВидЦены И НЕ ПометкаУдаления";
            request2.Параметры.Вставить("ВидЦены", priceType);
            dynamic queryResult2 = request2.Выполнить().Выбрать();
            if (queryResult2.Следующий() == true)
            {
                int prefixWeightSKU = queryResult2.ПрефиксВесовогоТовара;
                // Weight handling applies only when a non-deleted exchange rule for this price
                // type exists; otherwise isWeightBarcode stays false and the code falls back to
                // an ordinary barcode lookup.
                isWeightBarcode = barcode.StartsWith("2" + prefixWeightSKU.ToString());
            }
        }

        // Both branches bind the same price type but look up the item differently: by barcode, or
        // by SKU restricted to items flagged as weighed.
        dynamic request = _1CConn.NewObject("Запрос");

        if (!isWeightBarcode)
        {
            request.Текст = @"
			ВЫБРАТЬ Цены.Номенклатура,
					Цены.Цена КАК Цена
				 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены  
         СОЕДИНЕНИЕ РегистрСведений.ШтрихкодыНоменклатуры КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
				ГДЕ Цены.ВидЦен = &ВидЦены И Штрих.Штрихкод = &Штрихкод";

            request.Параметры.Вставить("ВидЦены", priceType);
            request.Параметры.Вставить("Штрихкод", barcode);
        }
        else
        {
            (sku, weight) = GetSkuAndWeight(barcode);

            request.Текст = @"
			ВЫБРАТЬ Цены.Номенклатура,
					Цены.Цена КАК Цена
				 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены  
         СОЕДИНЕНИЕ РегистрСведений.КодыТоваровSKU КАК КодыТоваров ПО Цены.Номенклатура = КодыТоваров.Номенклатура
				ГДЕ Цены.ВидЦен = &ВидЦены И КодыТоваров.SKU = &SKU И Цены.Номенклатура.Весовой";

            request.Параметры.Вставить("ВидЦены", priceType);
            request.Параметры.Вставить("SKU", sku);
        }

        dynamic queryResult = request.Выполнить().Выбрать();
        // Only the first matching row is used. With no match, control goes to the "not found"
        // exception at the end.
        if (queryResult.Следующий() == true)
        {
            name = _1CConn.String(queryResult.Номенклатура) ?? "";

            if (!isWeightBarcode)
            {
                price = _1CConn.String(queryResult.Цена) ?? "";

                // Commas become dots and non-breaking spaces are removed, so "1 234,50" becomes
                // "1234.50".
                price = price.Replace(",", ".").Replace("\u00A0", "");
            }
            else
            {
                // The unit price is multiplied by the weight and rounded half away from zero:
                // 120.50 × 0.355 = 42.7775, which becomes 42.78.
                double weightPrice = queryResult.Цена * weight;
                price = Math.Round(weightPrice, 2, MidpointRounding.AwayFromZero).ToString().Replace(",", ".").Replace("\u00A0", "");
            }

            dynamic request3 = _1CConn.NewObject("Запрос");
            // Only the first attached file that is not marked for deletion is taken. Its binary
            // data becomes a Base64 string, and image stays empty if there is none.
            request3.Текст = "ВЫБРАТЬ\tПЕРВЫЕ 1 Ссылка ИЗ Справочник.НоменклатураПрисоединенныеФайлы ГДЕ ВладелецФайла = &Владелец И НЕ ПометкаУдаления";
            request3.Параметры.Вставить("Владелец", queryResult.Номенклатура.Ссылка);
            dynamic queryResult3 = request3.Выполнить().Выбрать();
            if (queryResult3.Следующий() == true)
            {
                dynamic fileData = _1CConn.РаботаСФайлами.ДвоичныеДанныеФайла(queryResult3.Ссылка);
                image = _1CConn.Base64Строка(fileData);
            }

            if (Settings.ShowProductInfo)
            {
                description = _1CConn.String(queryResult.Номенклатура.Комментарий) ?? "";
            }

            if (Settings.ShowProductQuantity)
            {
                dynamic request4 = _1CConn.NewObject("Запрос");

                // With a store set, the stock query filters to that store's unit and reads raw
                // rows, so only the first row is shown. Without one, the summed query returns a
                // single row whose value defaults to 0.
                if (!string.IsNullOrWhiteSpace(Settings.StoreId))
                {
                    request4.Текст = "ВЫБРАТЬ Количество КАК Quantity ИЗ РегистрСведений.ОстаткиТоваров ГДЕ Номенклатура = &Номенклатура И СтруктурнаяЕдиница = &СтруктурнаяЕдиница";

                    dynamic storeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId);
                    dynamic store = _1CConn.Справочники.СтруктурныеЕдиницы.ПолучитьСсылку(storeId);
                    request4.Параметры.Вставить("СтруктурнаяЕдиница", store);
                }
                else
                {
                    request4.Текст = "ВЫБРАТЬ ЕСТЬNULL(СУММА(Количество), 0) КАК Quantity ИЗ РегистрСведений.ОстаткиТоваров ГДЕ Номенклатура = &Номенклатура";
                }

                request4.Параметры.Вставить("Номенклатура", queryResult.Номенклатура);
                dynamic queryResult4 = request4.Выполнить().Выбрать();

                if (queryResult4.Следующий() == true)
                {
                    quantity = "Остаток: " + (_1CConn.String(queryResult4.Quantity) ?? "");
                }
                else
                {
                    // This branch shows zero stock when the store-filtered query finds no rows.
                    quantity = "Остаток: 0";
                }
            }
        }
        else
        {
            throw new Exception("Товар не найден!");
        }
    }
}
