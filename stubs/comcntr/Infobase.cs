// Stand-in for the 1C:Enterprise 8.3 COM connector: the infobase's data, read from its JSON file.
// A string that is the uuid of a catalog item is a reference to it; "Перечисление.<Имя>.<Значение>"
// is an enum value; {"ДвоичныеДанные": base64}, {"Картинка": base64} and
// {"ХранилищеЗначения": value} are binary data, a picture and a value storage.
using System.Text.Json;

namespace Comcntr
{
    internal record User(string Имя, string Пароль);

    internal class Catalog
    {
        public string Name = "";
        /// <summary>
        /// Only four standard attributes are known here; a real catalog also has others, such as
        /// Предопределенный and ВерсияДанных.
        /// </summary>
        public HashSet<string> Attributes = new() { "Ссылка", "ПометкаУдаления", "Наименование", "Код" };
        public List<Item> Items = new();
    }

    internal class Item
    {
        public Catalog Catalog = null!;
        public Dictionary<string, object?> Fields = new();
        public Ref Ref = null!;

        /// <summary>
        /// An attribute missing from an item's JSON reads as null here, where a real item holds the
        /// empty value of the attribute's type.
        /// </summary>
        public object? Get(string name) => Fields.TryGetValue(name, out var value) ? value :
            name == "Ссылка" ? Ref : name == "ПометкаУдаления" ? false : name is "Наименование" or "Код" ? "" : null;

        /// <summary>Every attribute of the catalog with its value, as a query's table row.</summary>
        public Dictionary<string, object?> Row() => Catalog.Attributes.ToDictionary(a => a, Get);
    }

    internal class Register
    {
        public List<string> Dimensions = new();
        public List<string> Resources = new();
        public List<Dictionary<string, object?>> Records = new();
    }

    internal class Infobase
    {
        public readonly Metadata Metadata;
        public readonly List<User> Users = new();
        public readonly Dictionary<string, object?> Constants = new();
        public readonly Dictionary<string, List<string>> Enums = new();
        public readonly Dictionary<string, Catalog> Catalogs = new();
        public readonly Dictionary<Guid, Item> Items = new();
        public readonly Dictionary<string, Register> InformationRegisters = new();
        public readonly Dictionary<string, Register> AccumulationRegisters = new();

        public Infobase(JsonElement json)
        {
            // Items first, so that every uuid is known before values are read.
            var elements = new List<(Item, JsonElement)>();
            foreach (var catalog in Section(json, "Справочники"))
            {
                var c = Catalogs[catalog.Name] = new Catalog { Name = catalog.Name };
                foreach (var element in catalog.Value.EnumerateArray())
                {
                    var uuid = element.GetProperty("uuid").GetGuid();
                    var item = Items[uuid] = new Item { Catalog = c };
                    item.Ref = new Ref(this, c.Name, uuid);
                    c.Items.Add(item);
                    elements.Add((item, element));
                }
            }
            foreach (var (item, element) in elements)
            {
                foreach (var field in element.EnumerateObject().Where(f => f.Name != "uuid"))
                {
                    item.Fields[field.Name] = Value(field.Value);
                    item.Catalog.Attributes.Add(field.Name);
                }
            }
            foreach (var user in Section(json, "Пользователи"))
            {
                Users.Add(new User(user.Name, user.Value.GetString() ?? ""));
            }
            foreach (var constant in Section(json, "Константы"))
            {
                Constants[constant.Name] = Value(constant.Value);
            }
            foreach (var e in Section(json, "Перечисления"))
            {
                Enums[e.Name] = e.Value.EnumerateArray().Select(v => v.GetString()!).ToList();
            }
            ReadRegisters(json, "РегистрыСведений", InformationRegisters);
            ReadRegisters(json, "РегистрыНакопления", AccumulationRegisters);
            Metadata = new Metadata(json.GetProperty("Метаданные"), this);
        }

        public Catalog Catalog(string name) =>
            Catalogs.TryGetValue(name, out var catalog) ? catalog : throw new Exception($"Справочник {name} не найден!");

        private static IEnumerable<JsonProperty> Section(JsonElement json, string name) =>
            json.TryGetProperty(name, out var section) ? section.EnumerateObject() : Enumerable.Empty<JsonProperty>();

        private void ReadRegisters(JsonElement json, string section, Dictionary<string, Register> registers)
        {
            foreach (var r in Section(json, section))
            {
                var register = registers[r.Name] = new Register();
                foreach (var field in r.Value.EnumerateObject())
                {
                    if (field.Name == "Записи")
                    {
                        register.Records = field.Value.EnumerateArray()
                            .Select(record => record.EnumerateObject().ToDictionary(f => f.Name, f => Value(f.Value))).ToList();
                    }
                    else
                    {
                        var names = field.Value.EnumerateArray().Select(v => v.GetString()!).ToList();
                        if (field.Name == "Измерения") register.Dimensions = names; else register.Resources = names;
                    }
                }
            }
        }

        private object? Value(JsonElement json)
        {
            switch (json.ValueKind)
            {
                case JsonValueKind.Number:
                    return json.TryGetInt32(out var i) ? (object)i : json.GetDouble();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return json.GetBoolean();
                case JsonValueKind.String:
                    var s = json.GetString()!;
                    if (Guid.TryParse(s, out var uuid) && Items.TryGetValue(uuid, out var item))
                    {
                        return item.Ref;
                    }
                    var parts = s.Split('.');
                    if (parts.Length == 3 && parts[0] == "Перечисление")
                    {
                        return new EnumValue(parts[1], parts[2]);
                    }
                    return s;
                case JsonValueKind.Object:
                    var typed = json.EnumerateObject().Single();
                    return typed.Name switch
                    {
                        "ДвоичныеДанные" => new BinaryData(Convert.FromBase64String(typed.Value.GetString()!)),
                        "Картинка" => new Picture(new BinaryData(Convert.FromBase64String(typed.Value.GetString()!))),
                        "ХранилищеЗначения" => new ValueStorage(Value(typed.Value)),
                        _ => throw new Exception($"Неизвестный тип значения {typed.Name}"),
                    };
                default:
                    return null;
            }
        }
    }
}
