/*
 * Looks up one product in a connected 1C database by barcode and returns its display name, price,
 * Base64 picture, comment and stock line as strings. The configured price type drives every query:
 * it picks the weighted-barcode prefix and filters the price slice. A weighted barcode is split by
 * GetSkuAndWeight into an SKU, used to find the product, and a weight, which is multiplied by the
 * unit price. The picture, comment and stock steps run only after a product is found. If no
 * product matches, an exception is thrown instead of returning empty values.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting; 
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using System.Web;
using System.Text.Json;
using System.Data.Common;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        static void GetProductInfoUNF(string barcode, out string name, out string price, out string image, out string description, out string quantity)
        {

            // All outputs start empty, so any step that is skipped by a setting leaves an empty
            // string rather than an unassigned value.
            name = "";
            price = "";
            image = "";
            description = "";
            quantity = "";

            bool asWeight = false;
            int prefix = 0;
            double weight = 0;

            // The configured price type identifier string becomes a catalog reference that every
            // later query uses as the ВидЦены parameter.
            dynamic priceTypeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
            dynamic priceType = _1CConn.Справочники.ВидыЦен.ПолучитьСсылку(priceTypeId);

            //Если штрихкод весовой, получим из справочника префикс весовых товаров
            if (Settings.ProcessWeightBarcode && barcode.StartsWith('2'))
            {
                dynamic prefixRequest = _1CConn.NewObject("Запрос");
                prefixRequest.Текст = @"ВЫБРАТЬ ПрефиксВесовогоТовара ИЗ Справочник.ПравилаОбменаСПодключаемымОборудованиемOffline ГДЕ ВидЦеныНоменклатуры = &ВидЦены И НЕ ПометкаУдаления";
                prefixRequest.Параметры.Вставить("ВидЦены", priceType);
                dynamic prefixResult = prefixRequest.Выполнить().Выбрать();
                if (prefixResult.Следующий() == true)
                {
                    // Only the first matching rule is read. For example, with prefix 5, only
                    // barcodes starting with "25" count as weighted; other barcodes starting with
                    // "2" fall back to the ordinary lookup.
                    prefix = prefixResult.ПрефиксВесовогоТовара;
                    asWeight = barcode.StartsWith("2" + prefix.ToString());
                }
            }
            dynamic request = _1CConn.NewObject("Запрос");
            if (!asWeight)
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
                // The weight must be kept here because the price is multiplied by it after the
                // query.
                var skuWeight = GetSkuAndWeight(barcode);
                weight = skuWeight.weight;
                request.Текст = @"
			ВЫБРАТЬ Цены.Номенклатура,
					Цены.Цена КАК Цена
				 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены  
         СОЕДИНЕНИЕ РегистрСведений.КодыТоваровSKU КАК КодыТоваров ПО Цены.Номенклатура = КодыТоваров.Номенклатура
				ГДЕ Цены.ВидЦен = &ВидЦены И КодыТоваров.SKU = &SKU И Цены.Номенклатура.Весовой";
                // Cены.Номенклатура.Весовой limits matches to products flagged as weighted, so an
                // SKU that belongs to a piece product finds nothing.
                request.Параметры.Вставить("ВидЦены", priceType);
                request.Параметры.Вставить("SKU", skuWeight.sku);
            }
            dynamic res = request.Выполнить().Выбрать();

            if (res.Следующий() == true)
            {

                name = _1CConn.String(res.Номенклатура) ?? "";
                if (!asWeight)
                {
                    price = _1CConn.String(res.Цена) ?? "";
                    // Commas become dots and non-breaking spaces are removed, so "1 234,50"
                    // becomes "1234.50".
                    price = price.Replace(",", ".").Replace("\u00A0", "");
                }
                else
                {
                    double weightPrice = res.Цена * weight;
                    // The price for this weight is rounded to two places, with halves rounded away
                    // from zero. For example, 200 × 0.333 = 66.6 gives "66.6".
                    price = Math.Round(weightPrice, 2, MidpointRounding.AwayFromZero).ToString().Replace(",", ".").Replace("\u00A0", "");
                }

                // A picture is read only when the product has a ФайлКартинки attribute and that
                // attribute is filled, so products without one keep an empty image.
                if (_1CConn.ОбщегоНазначенияКлиентСервер.ЕстьРеквизитИлиСвойствоОбъекта(res.Номенклатура, "ФайлКартинки") && _1CConn.ЗначениеЗаполнено(res.Номенклатура.ФайлКартинки))
                {

                    dynamic img = _1CConn.РаботаСФайлами.ДвоичныеДанныеФайла(res.Номенклатура.ФайлКартинки);
                    image = _1CConn.Base64Строка(img);
                }

                if (Settings.ShowProductInfo)
                {
                    description = _1CConn.String(res.Номенклатура.Комментарий) ?? "";
                }
                if (Settings.ShowProductQuantity)
                {

                    request = _1CConn.NewObject("Запрос");


                    if (!string.IsNullOrWhiteSpace(Settings.StoreId))
                    {
                        dynamic storeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId);
                        dynamic store = _1CConn.Справочники.СтруктурныеЕдиницы.ПолучитьСсылку(storeId);
                        request.Текст = @"ВЫБРАТЬ Количество КАК Quantity ИЗ РегистрСведений.ОстаткиТоваров ГДЕ Номенклатура = &Номенклатура И СтруктурнаяЕдиница = &СтруктурнаяЕдиница";
                        request.Параметры.Вставить("СтруктурнаяЕдиница", store);
                    }
                    else
                    {
                        // With no store configured, stock is summed over all rows for the product,
                        // and ЕСТЬNULL turns an empty sum into 0.
                        request.Текст = "ВЫБРАТЬ ЕСТЬNULL(СУММА(Количество), 0) КАК Quantity ИЗ РегистрСведений.ОстаткиТоваров ГДЕ Номенклатура = &Номенклатура";
                    }
                    request.Параметры.Вставить("Номенклатура", res.Номенклатура);
                    // This reassigns res, so the product row is no longer reachable after this
                    // point.
                    res = request.Выполнить().Выбрать();
                    // Without a store filter only the first row is read, and no row at all is
                    // reported as "Остаток: 0".
                    quantity = "Остаток: " + ((res.Следующий() == true) ? (_1CConn.String(res.Quantity) ?? "") : "0");
                }
            }
            else
            {
                throw new Exception("Товар не найден!");
            }
        }
    }
}
