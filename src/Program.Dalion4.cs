/*
 * Looks up a product by barcode in a 1C database through the COM connection held in _1CConn and
 * returns display strings through the out parameters. A price query joins the latest prices of the
 * configured price category with the barcode register, and its first row supplies the name and
 * price. Follow-up queries then add the first undeleted attached file as Base64 and, when settings
 * allow, the description and a stock balance. An unmatched barcode throws.
 */
using System;

namespace PriceChecker1CServer
{
	public partial class Program
	{
		static void GetProductInfoDalion4(string barcode, out string name, out string price, out string image, out string description, out string quantity)
		{
			// Every output starts empty, so anything not found or disabled in settings comes back
			// as an empty string.
			name = "";
			price = "";
			image = "";
			description = "";
			quantity = "";

			var isWeightBarcode = false;
			double weight = 0d;

			// The price category's GUID from settings becomes a catalog reference that the query
			// can compare against.
			var priceTypeId = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
			var priceCategory = _1CConn.Справочники.КатегорииЦен.ПолучитьСсылку(priceTypeId);
			dynamic query = _1CConn.NewObject("Запрос");
			if (!isWeightBarcode)
			{
				query.Текст = @"
			ВЫБРАТЬ Цены.Номенклатура,
					Цены.Цена КАК Цена
				 ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены  
         СОЕДИНЕНИЕ РегистрСведений.ШтрихкодыНоменклатуры КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
				ГДЕ Цены.КатегорияЦен = &ВидЦены И Штрих.Штрихкод = &Штрихкод";
				query.Параметры.Вставить("ВидЦены", priceCategory);
				query.Параметры.Вставить("Штрихкод", barcode);
			}

			dynamic result = query.Выполнить().Выбрать();
			if (result.Следующий())
			{
				name = _1CConn.String(result.Номенклатура) ?? "";
				if (!isWeightBarcode)
				{
					price = _1CConn.String(result.Цена) ?? "";
					// Comma decimals become dots and non-breaking grouping spaces are removed, so
					// "1 234,50" becomes "1234.50".
					price = price.Replace(",", ".").Replace("\u00A0", "");
				}
				else
				{
					price = Math.Round((double)(result.Цена * weight), 2, MidpointRounding.AwayFromZero).ToString().Replace(",", ".").Replace("\u00A0", "");
				}

				dynamic imageQuery = _1CConn.NewObject("Запрос");

				imageQuery.Текст = "ВЫБРАТЬ\tПЕРВЫЕ 1 Ссылка ИЗ Справочник.НоменклатураПрисоединенныеФайлы ГДЕ ВладелецФайла = &Владелец И НЕ ПометкаУдаления";
				imageQuery.Параметры.Вставить("Владелец", result.Номенклатура.Ссылка);
				dynamic imageResult = imageQuery.Выполнить().Выбрать();
				if (imageResult.Следующий())
				{
					dynamic file = _1CConn.РаботаСФайлами.ДвоичныеДанныеФайла(imageResult.Ссылка);
					image = _1CConn.Base64Строка(file);

				}
				if (Settings.ShowProductInfo)
					description = _1CConn.String(result.Номенклатура.Описание) ?? "";
				if (Settings.ShowProductQuantity)
				{
					dynamic quantityQuery = _1CConn.NewObject("Запрос");
					// A blank StoreId sums balances across all warehouses.
					if (!string.IsNullOrWhiteSpace(Settings.StoreId))
					{
						var store = _1CConn.Справочники.Склады.ПолучитьСсылку(_1CConn.NewObject("УникальныйИдентификатор", Settings.StoreId));
						quantityQuery.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ОстаткиНоменклатуры.Остатки(, Номенклатура = &Номенклатура И Склад = &Склад)";
						quantityQuery.Параметры.Вставить("Склад", store);
					}
					else
					{
						quantityQuery.Текст = "ВЫБРАТЬ КоличествоОстаток КАК Quantity ИЗ РегистрНакопления.ОстаткиНоменклатуры.Остатки(, Номенклатура = &Номенклатура)";
					}
					quantityQuery.Параметры.Вставить("Номенклатура", result.Номенклатура);
					// This reassigns result, so the product row from the price query cannot be
					// read after this point.
					result = quantityQuery.Выполнить().Выбрать();
					// An empty balance selection is shown as "0".
					quantity = "Остаток: " + (result.Следующий() ? (_1CConn.String(SumQuantity(result)) ?? "") : "0");
				}
			}
			else
			{
				throw new Exception("Товар не найден!");
			}
		}
	}
}
