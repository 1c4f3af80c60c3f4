/*
 * Looks up a scanned barcode in a 1C database through the dynamic _1CConn connection and returns
 * the product's name, price, image, description and stock as strings. A price query joins the
 * latest prices of one price type to the barcode register. The matched product row then drives the
 * image lookup and the optional description and stock queries. Weight barcodes are rewritten
 * before the query, and their price is scaled by weight afterwards.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using Newtonsoft.Json;
namespace PriceChecker1CServer
{
	public partial class Program
	{
		private static void GetProductInfoUT3_11(string barcode, bool imageFromAttach, out string name, out string price, out string image, out string description, out string quantity){
			// Every out value starts empty, so any field that is not looked up or not found is
			// returned as "".
			name = "";
			price = "";
			image = "";
			description = "";
			quantity = "";
			
			bool weighted_item_applied = false;
			int weighted_item_sku = 0;
			double weighted_item_weight = 0;
			// For weight barcodes the barcode is replaced by a pattern built from the extracted
			// SKU, e.g. SKU 123 gives "2_12300000_". The weight is kept to scale the price.
			if (Settings.ProcessWeightBarcode && barcode.StartsWith('2')) {
				weighted_item_applied = true;
				(weighted_item_sku, weighted_item_weight) = GetSkuAndWeight(barcode);
				barcode = "2_" + weighted_item_sku + "00000_";
			}

			var _1CQuery = _1CConn.NewObject("Запрос");
			// The constant is first looked up in metadata. Configurations that lack it, or have it
			// off, use the ordinary price register.
			if(_1CConn.Метаданные.Константы.Найти("ИспользуетсяЦенообразование25") != null 
			  	&& _1CConn.Константы.ИспользуетсяЦенообразование25.Получить() == true) {
				_1CQuery.Текст = @"
					ВЫБРАТЬ Цены.Номенклатура,
							Цены.Цена
						ИЗ РегистрСведений.ЦеныНоменклатуры25.СрезПоследних() КАК Цены
				СОЕДИНЕНИЕ РегистрСведений.ШтрихкодыНоменклатуры КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
						ГДЕ Цены.ВидЦены = &ВидЦены И Штрих.Штрихкод = &Штрихкод";
			} else {
				_1CQuery.Текст = @"
					ВЫБРАТЬ Цены.Номенклатура,
							Цены.Цена
						ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены
				СОЕДИНЕНИЕ РегистрСведений.ШтрихкодыНоменклатуры КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
						ГДЕ Цены.ВидЦены = &ВидЦены И Штрих.Штрихкод = &Штрихкод";
			}
			// Settings.PriceTypeId is a UUID string that is turned into a reference to a price
			// type catalog item.
			var priceTypeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
			var priceType = _1CConn.Справочники.ВидыЦен.ПолучитьСсылку(priceTypeId);
			_1CQuery.Параметры.Вставить("ВидЦены", priceType);
			_1CQuery.Параметры.Вставить("Штрихкод", barcode);
			var selection = _1CQuery.Выполнить().Выбрать();
			// Only the first matching row is used, and any further rows are ignored.
			if (selection.Следующий() == true) {
				name = _1CConn.String(selection.Номенклатура) ?? "";
				if (!weighted_item_applied) {
					price = _1CConn.String(selection.Цена) ?? "";
					// Commas become dots and non-breaking spaces are removed, so "1 234,50" with a
					// non-breaking space becomes "1234.50".
					price = price.Replace(",", ".").Replace("\u00A0", "");
				} else {
					// Unit price times weight is rounded to 2 places away from zero, e.g. 99.99 ×
					// 0.455 = 45.49545 → 45.5.
					double weighted_item_total_price = selection.Цена * weighted_item_weight; 
					price = Math.Round(weighted_item_total_price, 2, MidpointRounding.AwayFromZero).ToString().Replace(",", ".").Replace("\u00A0", "");
				}

				// Attached-file mode takes the first attached file not marked for deletion.
				// Otherwise the product's own picture attribute is used, but only if that
				// attribute exists and is filled.
				if (imageFromAttach) {
					var _1CQueryImage = _1CConn.NewObject("Запрос");
					_1CQueryImage.Текст = "ВЫБРАТЬ\tПЕРВЫЕ 1 Ссылка ИЗ Справочник.НоменклатураПрисоединенныеФайлы ГДЕ ВладелецФайла = &Владелец И НЕ ПометкаУдаления";
					_1CQueryImage.Параметры.Вставить("Владелец", selection.Номенклатура.Ссылка);
					var select_image = _1CQueryImage.Выполнить().Выбрать();
					if (select_image.Следующий() == true) {
						var file_binary = _1CConn.РаботаСФайлами.ДвоичныеДанныеФайла(select_image.Ссылка);
						image = _1CConn.Base64Строка(file_binary);
					}
				} else {
					var isImageInProductCard = _1CConn.ОбщегоНазначенияКлиентСервер.ЕстьРеквизитИлиСвойствоОбъекта(selection.Номенклатура, "ФайлКартинки");
					if (isImageInProductCard && _1CConn.ЗначениеЗаполнено(selection.Номенклатура.ФайлКартинки)) {
						var file_binary = _1CConn.РаботаСФайлами.ДвоичныеДанныеФайла(selection.Номенклатура.ФайлКартинки);
						image = _1CConn.Base64Строка(file_binary);
					}
				}
				
				if (Settings.ShowProductInfo) {
					description = _1CConn.String(selection.Номенклатура.Описание) ?? "";
				}	
				
				if (Settings.ShowProductQuantity) {
					_1CQuery = _1CConn.NewObject("Запрос");
					
					// A blank StoreId drops the warehouse filter, so stock rows from all
					// warehouses match.
					var storeAvailable = !String.IsNullOrWhiteSpace(Settings.StoreId);
					if(storeAvailable){
						var storeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId);
						var store = _1CConn.Справочники.Склады.ПолучитьСсылку(storeId);
						_1CQuery.Текст = "ВЫБРАТЬ ВНаличииОстаток КАК Quantity ИЗ РегистрНакопления.ТоварыНаСкладах.Остатки(, ) КАК ТоварыНаСкладахОстатки ГДЕ Номенклатура = &Номенклатура И Склад = &Склад";
						_1CQuery.Параметры.Вставить("Склад", store);
					}else{
						_1CQuery.Текст = "ВЫБРАТЬ ВНаличииОстаток КАК Quantity ИЗ РегистрНакопления.ТоварыНаСкладах.Остатки(, ) КАК ТоварыНаСкладахОстатки ГДЕ Номенклатура = &Номенклатура";
					}

					_1CQuery.Параметры.Вставить("Номенклатура", selection.Номенклатура);
					
					var quantitySelection = _1CQuery.Выполнить().Выбрать();

					var quantityText = "Остаток: ";

					if(quantitySelection.Следующий() == true){
						// SumQuantity receives the selection already positioned on its first row.
						quantity = quantityText + (_1CConn.String(SumQuantity(quantitySelection)) ?? "");
					}else{
						quantity = quantityText + "0";
					}
				}
				
			} else {
				// An unknown barcode is reported by throwing, not through empty out values.
				throw new System.Exception("Товар не найден!");
			}
		}
	}
}
