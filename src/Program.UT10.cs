/*
 * Looks up a product by barcode through the 1C connection and fills name, price, image,
 * description and stock quantity strings for the caller. Barcodes starting with '2' are treated as
 * weight barcodes when Settings.ProcessWeightBarcode is on: the lookup uses a key built from the
 * sku, and the price is the stored price times the weight. Image, description and quantity are
 * read only after a price row matches, and description and quantity only when enabled in Settings.
 */
using System;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        static void GetProductInfoUT10(string barcode, out string name, out string price, out string image, out string description, out string quantity)
        {
            // Every output starts empty, so fields that are not looked up reach the caller as ""
            // rather than null.
            name = "";
            price = "";
            image = "";
            description = "";
            quantity = "";
            bool wasSku = false;
            int sku = 0;
            double weight = 0;
            if (Settings.ProcessWeightBarcode && barcode.StartsWith('2'))
            {
                wasSku = true;
                (sku, weight) = GetSkuAndWeight(barcode);
                // The weight barcode is replaced by a key built from the sku, e.g. sku 123 gives
                // "2_12300000_", which must equal Штрих.Штрихкод exactly.
                barcode = "2_" + sku + "00000_";
            }
            dynamic query = _1CConn.NewObject("Запрос");

            // Joins the latest price slice with the barcode register on the owning item; only the
            // first returned row is used.
            query.Текст = @"
            ВЫБРАТЬ Цены.Номенклатура,
	                Цены.Цена
	            ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены
	    СОЕДИНЕНИЕ РегистрСведений.Штрихкоды КАК Штрих ПО Цены.Номенклатура = Штрих.Владелец
	            ГДЕ Цены.ТипЦен = &ВидЦены И Штрих.Штрихкод = &Штрихкод";

            // Settings.PriceTypeId is turned into a 1C unique identifier and then into a price
            // type reference for the query parameter.
            dynamic priceTypeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
            dynamic priceType = _1CConn.Справочники.ТипыЦенНоменклатуры.ПолучитьСсылку(priceTypeId);

            query.Параметры.Вставить("ВидЦены", priceType);
            query.Параметры.Вставить("Штрихкод", barcode);
            var result = query.Выполнить().Выбрать();
            if (result.Следующий() == true)
            {
                name = _1CConn.String(result.Номенклатура) ?? "";
                if (!wasSku) //если штрих-код весовой, то цену (и только её) считаем руками
                {
                    price = _1CConn.String(result.Цена) ?? "";
                    // Turns a decimal comma into a dot and drops non-breaking spaces, e.g. "1
                    // 234,50" becomes "1234.50".
                    price = price.Replace(",", ".").Replace("\u00A0", "");
                }
                else
                {
                    // The stored price is per unit of weight, so it is scaled by the weight taken
                    // from the barcode. The result is rounded to a money amount.
                    double total = result.Цена * weight;
                    // Example: price 350 and weight 0.456 give 159.6, printed "159.6" with no
                    // padding; a half cent rounds up, so 0.125 becomes 0.13.
                    price = Math.Round(total, 2, MidpointRounding.AwayFromZero).ToString().Replace(",", ".").Replace("\u00A0", "");
                }

                if (_1CConn.ЗначениеЗаполнено(result.Номенклатура.ОсновноеИзображение))
                {
                    var imageData = result.Номенклатура.ОсновноеИзображение.Хранилище.Получить().ПолучитьДвоичныеДанные();
                    image = _1CConn.Base64Строка(imageData);
                }


                if (Settings.ShowProductInfo)
                {
                    description = _1CConn.String(result.Номенклатура.ДополнительноеОписаниеНоменклатуры) ?? "";
                }


                if (Settings.ShowProductQuantity)
                {
                    // The new query replaces the price query, and result is reassigned below, so
                    // the item reference is read into the parameter first.
                    query = _1CConn.NewObject("Запрос");

                    // With a StoreId set, stock is limited to that warehouse; otherwise the query
                    // spans all warehouses.
                    if (!string.IsNullOrWhiteSpace(Settings.StoreId))
                    {
                        dynamic storeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId);
                        dynamic storeRef = _1CConn.Справочники.Склады.ПолучитьСсылку(storeId);

                        query.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ТоварыНаСкладах.Остатки(, ) КАК ТоварыНаСкладахОстатки ГДЕ Номенклатура = &Номенклатура И Склад = &Склад";

                        query.Параметры.Вставить("Склад", storeRef);
                    }
                    else
                    {
                        query.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ТоварыНаСкладах.Остатки(, ) КАК ТоварыНаСкладахОстатки ГДЕ Номенклатура = &Номенклатура";
                    }

                    query.Параметры.Вставить("Номенклатура", result.Номенклатура);
                    result = query.Выполнить().Выбрать();
                    // No rows give "0"; otherwise SumQuantity receives the selection already on
                    // its first row.
                    dynamic quantityText = result.Следующий() == true ? _1CConn.String(SumQuantity(result)) ?? "" : "0";
                    quantity = "Остаток: " + quantityText;
                }
            }
            else
            {
                throw new Exception("Товар не найден!");
            }
        }
    }
}
