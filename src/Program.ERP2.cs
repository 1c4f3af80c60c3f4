/*
 * Looks up a product by barcode through the 1C connection `_1CConn`, querying the latest prices of
 * the price type set in `Settings.PriceTypeId` joined to barcode records, and returns name and
 * price as strings, with image left empty.
 */
using System;
using Newtonsoft.Json;
using System.Dynamic;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        private static void GetProductInfoERP2(string barcode, out string name, out string price, out string image)
        {
            name = "";
            price = "";
            image = "";

            dynamic _1CQuery = _1CConn.NewObject("Запрос");
            _1CQuery.Текст = @"
             ВЫБРАТЬ Штрих.Штрихкод,
	                 Цены.Номенклатура,
	                 Цены.Цена
	              ИЗ РегистрСведений.ЦеныНоменклатуры.СрезПоследних() КАК Цены
          СОЕДИНЕНИЕ РегистрСведений.ШтрихкодыНоменклатуры КАК Штрих ПО Цены.Номенклатура = Штрих.Номенклатура
	             ГДЕ Цены.ВидЦены = &ВидЦены И Штрих.Штрихкод = &Штрихкод";
            // The GUID from settings becomes a catalog reference, the form `&ВидЦены` is compared
            // against.
            dynamic _1CObject = _1CConn.NewObject("УникальныйИдентификатор", Settings.PriceTypeId);
            _1CObject = _1CConn.Справочники.ВидыЦен.ПолучитьСсылку(_1CObject);
            _1CQuery.Параметры.Вставить("ВидЦены", _1CObject);
            _1CQuery.Параметры.Вставить("Штрихкод", barcode);
            dynamic _1CResult = _1CQuery.Выполнить().Выбрать();

            // Only the first matching row is read.
            if (_1CResult.Следующий() == true)
            {
                name = _1CConn.String(_1CResult.Номенклатура) ?? "";
                price = _1CConn.String(_1CResult.Цена) ?? "";
                // Turns "1 234,50" (non-breaking space) into "1234.50".
                price = price.Replace(",", ".").Replace("\u00A0", "");
            }
            else
            {
                // The out values are already empty strings when this throws.
                throw new Exception("Товар не найден!");
            }
        }
    }
}
