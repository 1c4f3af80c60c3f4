// Stand-in for the 1C:Enterprise 8.3 COM connector (V83.COMConnector). Connect loads a file
// infobase kept as JSON (<File folder>/1Cv8.json) and the connection answers the members the
// service calls, by their Russian names, from that data.
using System.Dynamic;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Comcntr;

namespace V83
{
    public class COMConnector
    {
        public Connection Connect(string connectionString)
        {
            var parts = Regex.Matches(connectionString, "(\\w+)\\s*=\\s*\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value.ToLowerInvariant(), m => m.Groups[2].Value);
            // Only a file infobase is handled here: a string giving Srvr and Ref instead of File
            // is rejected, while the real connector also connects to server infobases.
            if (!parts.TryGetValue("file", out var folder))
            {
                throw new Exception($"В строке соединения не задан параметр File: {connectionString}");
            }
            if (!Directory.Exists(folder))
            {
                throw new Exception($"Каталог информационной базы \"{folder}\" не найден!");
            }
            // A real file infobase keeps its data in the 1Cv8.1CD file in this folder, not in a
            // JSON file.
            var file = Path.Combine(folder, "1Cv8.json");
            if (!File.Exists(file))
            {
                throw new Exception($"Файл информационной базы \"{file}\" не найден!");
            }
            var infobase = new Infobase(JsonDocument.Parse(File.ReadAllText(file)).RootElement);
            if (infobase.Users.Count > 0 && !infobase.Users.Any(u => u.Имя == parts.GetValueOrDefault("usr") && u.Пароль == parts.GetValueOrDefault("pwd", "")))
            {
                throw new Exception("Идентификация пользователя не выполнена!");
            }
            return new Connection(infobase);
        }
    }
}

namespace Comcntr
{
    public class Connection
    {
        private static readonly NumberFormatInfo Presentation = new() { NumberDecimalSeparator = ",", NumberGroupSeparator = "\u00A0" };

        internal readonly Infobase Infobase;

        internal Connection(Infobase infobase)
        {
            Infobase = infobase;
            Метаданные = infobase.Metadata;
            Константы = new Members(name => new Constant(infobase.Constants.TryGetValue(name, out var value) ? value : throw new Exception($"Константа {name} не найдена!")));
            Справочники = new Members(name => new CatalogManager(infobase, infobase.Catalog(name).Name));
            Перечисления = new Members(name => new Members(value => infobase.Enums.TryGetValue(name, out var values) && values.Contains(value) ? new EnumValue(name, value) : throw new Exception($"Значение перечисления {name}.{value} не найдено!")));
            ОбщегоНазначенияКлиентСервер = new CommonModule(infobase);
            РаботаСФайлами = ОбщегоНазначенияКлиентСервер;
        }

        public Metadata Метаданные { get; }
        public object Константы { get; }
        public object Справочники { get; }
        public object Перечисления { get; }
        public CommonModule ОбщегоНазначенияКлиентСервер { get; }
        public CommonModule РаботаСФайлами { get; }

        /// <summary>
        /// Only Запрос and УникальныйИдентификатор can be created in this stub; the real
        /// connector's NewObject also makes other platform types, such as Массив and Структура.
        /// </summary>
        public object NewObject(string type, params object[] args) => type switch
        {
            "Запрос" => new Query(Infobase),
            "УникальныйИдентификатор" => args.Length > 0 ? Guid.Parse((string)args[0]) : Guid.NewGuid(),
            _ => throw new Exception($"Тип не определен ({type})"),
        };

        public string String(object? value) => value switch
        {
            null => "",
            bool b => b ? "Да" : "Нет",
            int or double => Convert.ToDouble(value).ToString("#,##0.##########", Presentation),
            Ref r => r.Item is { } item ? (string?)item.Get("Наименование") ?? "" : $"<Объект не найден> ({r.Uuid})",
            _ => value.ToString() ?? "",
        };

        public string Base64Строка(BinaryData data) => Convert.ToBase64String(data.Bytes);

        public bool ЗначениеЗаполнено(object? value) => value switch
        {
            null => false,
            string s => s.Trim() != "",
            int i => i != 0,
            double d => d != 0,
            Ref r => r.Uuid != Guid.Empty,
            Guid g => g != Guid.Empty,
            _ => true,
        };
    }

    /// <summary>Members looked up by name, such as Справочники.Номенклатура.</summary>
    public class Members : DynamicObject
    {
        private readonly Func<string, object> _get;

        public Members(Func<string, object> get) => _get = get;

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            result = _get(binder.Name);
            return true;
        }
    }

    public class Metadata
    {
        internal Metadata(JsonElement json, Infobase infobase)
        {
            Имя = json.GetProperty("Имя").GetString()!;
            Синоним = json.GetProperty("Синоним").GetString()!;
            Версия = json.GetProperty("Версия").GetString()!;
            Константы = new MetadataCollection(infobase.Constants.Keys);
        }

        public string Имя { get; }
        public string Синоним { get; }
        public string Версия { get; }
        public MetadataCollection Константы { get; }
    }

    public class MetadataCollection
    {
        private readonly IEnumerable<string> _names;

        internal MetadataCollection(IEnumerable<string> names) => _names = names;

        /// <summary>
        /// Gives the constant's name or null, where the real collection's Найти gives the metadata
        /// object itself.
        /// </summary>
        public string? Найти(string name) => _names.FirstOrDefault(n => n == name);
    }

    public class Constant
    {
        private readonly object? _value;

        internal Constant(object? value) => _value = value;

        public object? Получить() => _value;
    }

    public class CatalogManager
    {
        private readonly Infobase _infobase;
        private readonly string _name;

        internal CatalogManager(Infobase infobase, string name)
        {
            _infobase = infobase;
            _name = name;
        }

        // Callers may hand the uuid over typed as object.
        public Ref ПолучитьСсылку(object uuid) => new Ref(_infobase, _name, (Guid)uuid);
    }

    public class CommonModule
    {
        private readonly Infobase _infobase;

        internal CommonModule(Infobase infobase) => _infobase = infobase;

        public bool ЕстьРеквизитИлиСвойствоОбъекта(object value, string name) =>
            value is Ref r && _infobase.Catalog(r.Catalog).Attributes.Contains(name);

        // An attached file keeps its content in the ДвоичныеДанные attribute.
        public BinaryData ДвоичныеДанныеФайла(Ref file) =>
            file.Item?.Get("ДвоичныеДанные") as BinaryData ?? throw new Exception($"Двоичные данные файла не найдены ({file.Uuid})");
    }

    public record EnumValue(string Enum, string Value)
    {
        public override string ToString() => Value;
    }

    public class BinaryData
    {
        internal readonly byte[] Bytes;

        internal BinaryData(byte[] bytes) => Bytes = bytes;
    }

    public class Picture
    {
        private readonly BinaryData _data;

        internal Picture(BinaryData data) => _data = data;

        public BinaryData ПолучитьДвоичныеДанные() => _data;
    }

    public class ValueStorage
    {
        private readonly object? _value;

        internal ValueStorage(object? value) => _value = value;

        public object? Получить() => _value;
    }

    /// <summary>A reference to a catalog item: its attributes, Ссылка and УникальныйИдентификатор().</summary>
    public class Ref : DynamicObject
    {
        private readonly Infobase _infobase;
        internal readonly string Catalog;
        internal readonly Guid Uuid;

        internal Ref(Infobase infobase, string catalog, Guid uuid)
        {
            _infobase = infobase;
            Catalog = catalog;
            Uuid = uuid;
        }

        internal Item? Item => _infobase.Items.TryGetValue(Uuid, out var item) && item.Catalog.Name == Catalog ? item : null;

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            if (binder.Name == "Ссылка")
            {
                result = this;
                return true;
            }
            if (!_infobase.Catalog(Catalog).Attributes.Contains(binder.Name))
            {
                throw new Exception($"Поле объекта не обнаружено ({binder.Name})");
            }
            result = Item?.Get(binder.Name);
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
        {
            result = Uuid;
            return binder.Name == "УникальныйИдентификатор";
        }

        public override bool Equals(object? obj) => obj is Ref r && r.Catalog == Catalog && r.Uuid == Uuid;

        public override int GetHashCode() => Uuid.GetHashCode();

        public override string ToString() => Uuid.ToString();
    }
}
