/*
 * Returns a map from store identifier strings to store names, read through a COM connector chosen
 * for the given platform. The code first detects which configuration the database runs. Its
 * synonym, and for Розница also its version, decides which catalog is queried and with what
 * filter. Any other configuration throws. The finally block releases both COM objects and forces
 * garbage collection, whether the query succeeds or throws.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace PriceChecker1CServer
{
    public partial class Program
    {
        public static Dictionary<string, string> GetStores(string platform, string connectionString)
        {
            dynamic? oConnector = null;
            dynamic? oConnection = null;

            // Keys are identifier strings. For several configurations an empty key mapped to "Не
            // задан" ("not set") is added first, so callers can offer a no-store choice.
            Dictionary<string, string> dict = new Dictionary<string, string>();

            try
            {
                oConnector = Get1CInstance(GetConnectorName(platform, false));

                oConnection = oConnector.Connect(connectionString);                
                (string configurationSynonym, int version, int, string) conf = Get1CConfigurationInfo(oConnection);

                dynamic oQuery = oConnection.NewObject("Запрос");

                // ТП7 and both ДАЛИОН configurations add no empty entry, so their result holds
                // only the queried stores.
                switch (conf.configurationSynonym)
                {
                    case "ТП7":
                        oQuery.Текст = "ВЫБРАТЬ * ИЗ Справочник.Склады ГДЕ НЕ ПометкаУдаления";
                        break;
                    case "ДАЛИОНТренд":
                        oQuery.Текст = "ВЫБРАТЬ * ИЗ Справочник.Склады ГДЕ НЕ ПометкаУдаления";
                        break;
                    case "ДАЛИОНУправлениеМагазиномЛайт":
                        oQuery.Текст = "ВЫБРАТЬ * ИЗ Справочник.Склады ГДЕ НЕ ПометкаУдаления";
                        break;
                    case "УНФ":
                        dict.Add("", "Не задан");
                        oQuery.Текст = "ВЫБРАТЬ * ИЗ Справочник.СтруктурныеЕдиницы ГДЕ НЕ ПометкаУдаления И ТипСтруктурнойЕдиницы = &ТипСтруктурнойЕдиницы";
                        // This parameter keeps only structural units whose type equals the
                        // warehouse value of the ТипыСтруктурныхЕдиниц enumeration.
                        oQuery.Параметры.Вставить("ТипСтруктурнойЕдиницы", oConnection.Перечисления.ТипыСтруктурныхЕдиниц.Склад);
                        break;                    
                    case "Розница":
                        // Version 2 reads the Склады catalog, version 3 reads СтруктурныеЕдиницы
                        // with the same warehouse filter as УНФ, and any other version throws.
                        switch (conf.version)
                        {
                            case (2):
                                dict.Add("", "Не задан");
                                oQuery.Текст = "ВЫБРАТЬ * ИЗ Справочник.Склады ГДЕ НЕ ПометкаУдаления";
                            break;
                            case (3):
                                dict.Add("", "Не задан");
                                oQuery.Текст = "ВЫБРАТЬ * ИЗ Справочник.СтруктурныеЕдиницы ГДЕ НЕ ПометкаУдаления И ТипСтруктурнойЕдиницы = &ТипСтруктурнойЕдиницы";
                                oQuery.Параметры.Вставить("ТипСтруктурнойЕдиницы", oConnection.Перечисления.ТипыСтруктурныхЕдиниц.Склад);
                                break;
                            default:
                                throw new Exception("Выбор Склада/Магазина не поддерживается в этой конфигурации!");
                        }
                        break;                  
                    case "УТ":
                        dict.Add("", "Не задан");
                        oQuery.Текст = "ВЫБРАТЬ * ИЗ Справочник.Склады ГДЕ НЕ ПометкаУдаления";
                        break;
                    default:
                        throw new Exception("Выбор Склада/Магазина не поддерживается в этой конфигурации!");
                }

                dynamic oSelection = oQuery.Выполнить().Выбрать();

                while (oSelection.Следующий() == true)
                {
                    // The key is the reference's unique identifier turned to text by the
                    // connection's String method. Dictionary.Add throws on a repeated key.
                    dict.Add(oConnection.String(oSelection.Ссылка.УникальныйИдентификатор()), oSelection.Наименование);
                }

            }
            finally
            {
                // The connection is released before the connector that created it. This also runs
                // when a query throws.
                ReleaseComObjectSafe(oConnection);
                ReleaseComObjectSafe(oConnector);

                // The second collection reclaims objects whose finalizers ran during the wait.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
            // This line is reached only without an exception. Any throw propagates after cleanup.
            return dict;
        }
    }
}
