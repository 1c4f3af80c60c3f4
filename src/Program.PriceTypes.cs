/*
 * Connects to a 1C infobase through a COM connector and reads price-type catalog entries,
 * returning their names keyed by the reference's unique identifier. The configuration info from
 * Get1CConfigurationInfo picks the catalog to query, and all COM objects are released in finally.
 */
using System;
using System.Collections.Generic;

namespace PriceChecker1CServer
{
	public partial class Program
	{
		public static Dictionary<string, string> GetPriceTypes(string platform, string connectionString)
		{
			dynamic connector1C = null;
			dynamic connection = null;
			Dictionary<string, string> priceTypes = new();

			try
			{
				connector1C = Get1CInstance(GetConnectorName(platform, false));

				connection = connector1C.Connect(connectionString);
				(string, int, int, string) configInfo = Get1CConfigurationInfo(connection);

				dynamic query = connection.NewObject("Запрос");
				// Because && binds tighter than ||, "Бух" matches any version, while "УТ" matches
				// only when Item2 is 10.
				if(configInfo.Item1 == "Бух" || configInfo.Item1 == "УТ" && configInfo.Item2 == 10) 
				{
					query.Текст = "ВЫБРАТЬ * ИЗ Справочник.ТипыЦенНоменклатуры";
				}
				else if(configInfo.Item1 == "ТП7")
				{
					query.Текст = "ВЫБРАТЬ * ИЗ Справочник.ТипыЦен";
				}else if(configInfo.Item1 == "ДАЛИОНТренд")
				{
					query.Текст = "ВЫБРАТЬ * ИЗ Справочник.КатегорииЦен ГДЕ НЕ ПометкаУдаления";
				}
				else if(configInfo.Item1 == "ДАЛИОНУправлениеМагазиномЛайт")
				{
					query.Текст = "ВЫБРАТЬ * ИЗ Справочник.КатегорииЦен ГДЕ НЕ ПометкаУдаления";
				}
				else
				{
					query.Текст = "ВЫБРАТЬ * ИЗ Справочник.ВидыЦен";
				}

				dynamic selection = query.Выполнить().Выбрать();
				
				while (selection.Следующий() == true)
				{
					// Dictionary.Add throws on a repeated key, which would abort the read.
					priceTypes.Add(connection.String(selection.Ссылка.УникальныйИдентификатор()), selection.Наименование);
				}
			}
			finally
			{
				// The connection is released before the connector that created it; the collect,
				// wait, collect sequence lets finalizers of leftover COM wrappers run and then
				// reclaims them.
				ReleaseComObjectSafe(connection);
				ReleaseComObjectSafe(connector1C);
				GC.Collect();
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}

			return priceTypes;
		}
	}
}
