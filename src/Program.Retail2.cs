/*
 * Looks up a product in a 1C database through a COM connection by a scanned barcode and returns
 * its name, price, picture, description and stock through out parameters. Barcodes that start with
 * '2' followed by the configured prefix are handled as weight barcodes: SKU and weight are taken
 * from the barcode, the item is matched by SKU among weighted products, and the price is
 * multiplied by the weight. Other barcodes are matched through the barcode register. If no price
 * row matches, an exception is thrown.
 */
using System;
using System.Net.Sockets;
using Newtonsoft.Json;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace PriceChecker1CServer
{
    public partial class Program
    {
		private static void GetProductInfoRetail2(string barcode, out string name, out string price, out string image, out string description, out string quantity)
		{
			// Every output starts empty, so any field not filled below is returned as an empty
			// string.
			name = "";
			price = "";
			image = "";
            description = "";
			quantity = "";
			bool isWeightBarcode = false;
			int sku = 0;
			double extractedWeight = 0;
            // The prefix constant is read from 1C only when weight processing is enabled and the
            // barcode starts with '2'. For example, a prefix of 5 makes any barcode beginning "25"
            // a weight barcode.
            if (Settings.ProcessWeightBarcode && barcode.StartsWith('2'))
			{
                var prefix = (int)_1CConn.Константы.ПрефиксВнутреннегоШтрихкодаВесовогоТовара.Получить();
                isWeightBarcode = barcode.StartsWith("2" + prefix);				
			}
			dynamic productInfoQuery = _1CConn.NewObject("Запрос");
			if (!isWeightBarcode)
			{
				productInfoQuery.Текст = @"
			ВЫБРАТЬ Цены.Номенклатура,
					Цены.Цена КАК Цена
				 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены  
         СОЕДИНЕНИЕ РегистрСведений.Штрихкоды КАК Штрих ПО Цены.Номенклатура = Штрих.Владелец
				ГДЕ Цены.ВидЦены.Ссылка = &ВидЦены И Штрих.Штрихкод = &Штрихкод";
				// Settings.PriceTypeId becomes a 1C unique identifier and then a catalog
				// reference, so the query filters on a reference rather than on text.
				object priceTypeGuid = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
                object priceTypeRef = _1CConn.Справочники.ВидыЦен.ПолучитьСсылку(priceTypeGuid);				
				productInfoQuery.Параметры.Вставить("ВидЦены", priceTypeRef);
				productInfoQuery.Параметры.Вставить("Штрихкод", barcode);
			}
			else
			{
				(sku, extractedWeight) = GetSkuAndWeight(barcode);
				productInfoQuery.Текст = @"
			ВЫБРАТЬ Цены.Номенклатура,
					Цены.Цена КАК Цена
				 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены  
         СОЕДИНЕНИЕ РегистрСведений.КодыТоваровSKU КАК КодыТоваров ПО Цены.Номенклатура = КодыТоваров.Номенклатура
				ГДЕ Цены.ВидЦены.Ссылка = &ВидЦены И КодыТоваров.SKU = &SKU И Цены.Номенклатура.Весовой";
                object priceTypeGuid = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
                object priceTypeRef = _1CConn.Справочники.ВидыЦен.ПолучитьСсылку(priceTypeGuid);				
				productInfoQuery.Параметры.Вставить("ВидЦены", priceTypeRef);
				productInfoQuery.Параметры.Вставить("SKU", sku);
			}
			// Only the first matching row is read, and any further rows are ignored.
			dynamic productInfoQueryResult = productInfoQuery.Выполнить().Выбрать();
			if (productInfoQueryResult.Следующий() == true)
			{
				name = _1CConn.String(productInfoQueryResult.Номенклатура) ?? "";
                double extractedPrice;
				if (!isWeightBarcode)
				{
					price = _1CConn.String(productInfoQueryResult.Цена) ?? "";
					// The 1C string can use a comma as the decimal mark and char 160 (a
					// non-breaking space) between digit groups, so "1 234,50" becomes "1234.50".
					price = price.Replace(",",".").Replace((char)160 + "","");
				}
				else
				{
					// This is the unit price times the weight from the barcode. For example,
					// 199.90 × 0.455 = 90.9545, which rounds to 90.95. ToString uses the current
					// culture, which is why the same replacements follow.
					extractedPrice = (productInfoQueryResult.Цена * extractedWeight);
					price = Math.Round(extractedPrice, 2, MidpointRounding.AwayFromZero).ToString().Replace(",",".").Replace((char)160 + "","");
				}
				// The && skips reading ФайлКартинки when the item has no such attribute.
				var isProductHavePicture = _1CConn.ОбщегоНазначенияКлиентСервер.ЕстьРеквизитИлиСвойствоОбъекта(productInfoQueryResult.Номенклатура, "ФайлКартинки");
				if (isProductHavePicture && _1CConn.ЗначениеЗаполнено(productInfoQueryResult.Номенклатура.ФайлКартинки))
				{
					dynamic binaryData = _1CConn.РаботаСФайлами.ДвоичныеДанныеФайла(productInfoQueryResult.Номенклатура.ФайлКартинки);
					image = _1CConn.Base64Строка(binaryData);
				}
				if(Settings.ShowProductInfo)
					description = _1CConn.String(productInfoQueryResult.Номенклатура.Описание) ?? "";
				if(Settings.ShowProductQuantity){
					dynamic productQuantityQuery = _1CConn.NewObject("Запрос");
					// A non-blank StoreId limits the balance to that warehouse. Otherwise, rows
					// for all warehouses are returned.
					if(!string.IsNullOrWhiteSpace(Settings.StoreId)){
						productQuantityQuery.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ТоварыНаСкладах.Остатки(, ) КАК ТоварыНаСкладахОстатки ГДЕ Номенклатура = &Номенклатура И Склад = &Склад";
						object storeGuid = _1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId);
						object storeRef = _1CConn.Справочники.Склады.ПолучитьСсылку(storeGuid);
						productQuantityQuery.Параметры.Вставить("Склад", storeRef);
					}
					else{
						productQuantityQuery.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ТоварыНаСкладах.Остатки(, ) КАК ТоварыНаСкладахОстатки ГДЕ Номенклатура = &Номенклатура";
					}
					productQuantityQuery.Параметры.Вставить("Номенклатура", productInfoQueryResult.Номенклатура);
					dynamic productQuantityQueryResult = productQuantityQuery.Выполнить().Выбрать();
					// With no balance row, the text becomes "Остаток: 0". Otherwise, the result is
					// passed to SumQuantity after Следующий() has already moved onto the first
					// row.
					quantity =  "Остаток: " + (productQuantityQueryResult.Следующий() == true ? _1CConn.String(SumQuantity(productQuantityQueryResult)) ?? "" : "0");
				}
			}
			else
			{
				throw new Exception("Товар не найден!");
			}
		}
    }
}
