// Stand-in for the 1C:Enterprise 8.3 COM connector: Запрос, run against the infobase's data. It
// evaluates the part of the query language that the service's texts use: ВЫБРАТЬ [ПЕРВЫЕ n]
// fields or *, КАК aliases, ИЗ a catalog or a register, the virtual tables СрезПоследних() and
// Остатки(, conditions), СОЕДИНЕНИЕ … ПО (an inner join), ГДЕ conditions joined by И (=, НЕ, a
// boolean path), paths through references, parameters, ЕСТЬNULL and СУММА.
using System.Dynamic;
using System.Globalization;
using System.Text.RegularExpressions;
using Record = System.Collections.Generic.Dictionary<string, object?>;
using Row = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, object?>>;

namespace Comcntr
{
    public class Query
    {
        private readonly Infobase _infobase;

        internal Query(Infobase infobase) => _infobase = infobase;

        public string Текст { get; set; } = "";
        public Parameters Параметры { get; } = new();

        public QueryResult Выполнить() => new(new QueryText(Текст, _infobase, Параметры.Values).Run());
    }

    public class Parameters
    {
        internal readonly Record Values = new();

        public void Вставить(string name, object? value) => Values[name] = value;
    }

    public class QueryResult
    {
        private readonly List<Record> _rows;

        internal QueryResult(List<Record> rows) => _rows = rows;

        public Selection Выбрать() => new(_rows);
    }

    /// <summary>Следующий() moves to the next row; then the row's fields by name. Read as a field, Следующий is not found.</summary>
    public class Selection : DynamicObject
    {
        private readonly List<Record> _rows;
        private int _index = -1;

        internal Selection(List<Record> rows) => _rows = rows;

        private bool Next() => ++_index < _rows.Count;

        public override bool TryGetMember(GetMemberBinder binder, out object? result)
        {
            if (_index < 0 || _index >= _rows.Count || !_rows[_index].TryGetValue(binder.Name, out result))
            {
                throw new Exception($"Поле не найдено \"{binder.Name}\"");
            }
            return true;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
        {
            result = Next();
            return binder.Name == "Следующий";
        }
    }

    internal class QueryText
    {
        private delegate object? Expr(Row row, List<Row> rows);

        private readonly List<string> _tokens;
        private readonly Infobase _infobase;
        private readonly Record _parameters;
        private int _pos;
        private bool _aggregate;

        public QueryText(string text, Infobase infobase, Record parameters)
        {
            // String literals end at the next quote here, while the real query language lets a
            // doubled quote stand for a quote inside the literal.
            _tokens = Regex.Matches(text, @"&?[\p{L}_][\p{L}\p{Nd}_]*|\d+(?:\.\d+)?|""[^""]*""|[.,()=*]").Select(m => m.Value).ToList();
            _infobase = infobase;
            _parameters = parameters;
        }

        /// <summary>
        /// Only the Russian keywords are recognised; the real query language also accepts the
        /// English ones, such as SELECT, FROM and WHERE.
        /// </summary>
        public List<Record> Run()
        {
            Expect("ВЫБРАТЬ");
            int? first = Accept("ПЕРВЫЕ") ? int.Parse(Next()) : null;
            var fields = new List<(string Name, Expr Value)>();
            var star = Accept("*");
            while (!star)
            {
                var value = Operand();
                fields.Add((Accept("КАК") ? Next() : _tokens[_pos - 1], value));
                if (!Accept(",")) break;
            }

            Expect("ИЗ");
            var (alias, records) = Source();
            var rows = records.Select(r => new Row { [alias] = r }).ToList();
            while (Accept("СОЕДИНЕНИЕ"))
            {
                var (joinAlias, joinRecords) = Source();
                Expect("ПО");
                var on = Condition();
                rows = rows.SelectMany(row => joinRecords.Select(r => new Row(row) { [joinAlias] = r }))
                    .Where(row => on(row, rows) is true).ToList();
            }
            if (Accept("ГДЕ"))
            {
                var where = Condition();
                rows = rows.Where(row => where(row, rows) is true).ToList();
            }
            if (_pos < _tokens.Count)
            {
                throw Error();
            }

            // An aggregate without grouping gives one row over all the rows.
            var result = _aggregate ? new List<Record> { fields.ToDictionary(f => f.Name, f => f.Value(new Row(), rows)) }
                : rows.Select(row => star ? new Record(row.Values.First()) : fields.ToDictionary(f => f.Name, f => f.Value(row, rows))).ToList();
            return first == null ? result : result.Take(first.Value).ToList();
        }

        private (string Alias, List<Record> Records) Source()
        {
            var kind = Next();
            Expect(".");
            var name = Next();
            List<Record> records;
            if (Is(kind, "Справочник"))
            {
                records = _infobase.Catalog(name).Items.Select(i => i.Row()).ToList();
            }
            else
            {
                var registers = Is(kind, "РегистрСведений") ? _infobase.InformationRegisters :
                    Is(kind, "РегистрНакопления") ? _infobase.AccumulationRegisters : throw Error();
                var register = registers.GetValueOrDefault(name) ?? throw new Exception($"Таблица не найдена \"{kind}.{name}\"");
                var columns = register.Dimensions.Concat(register.Resources).ToList();
                records = register.Records.Select(r => columns.Concat(r.Keys).Distinct().ToDictionary(c => c, r.GetValueOrDefault)).ToList();
                if (Accept("."))
                {
                    var table = Next();
                    Expect("(");
                    while (_tokens[_pos] != "," && _tokens[_pos] != ")") _pos++; // the period: the latest data
                    var condition = Accept(",") && !Is(_tokens[_pos], ")") ? Condition() : null;
                    Expect(")");
                    records = records.Where(r => condition == null || condition(new Row { [""] = r }, new()) is true).ToList();
                    var groups = records.GroupBy(r => string.Join("|", register.Dimensions.Select(d => r[d]))).ToList();
                    records = Is(table, "СрезПоследних") ? groups.Select(g => g.OrderBy(r => r.GetValueOrDefault("Период") as string).Last()).ToList()
                        : Is(table, "Остатки") ? groups.Select(g => Balance(register, g)).Where(r => register.Resources.Any(res => !Equals(r[res + "Остаток"], 0))).ToList()
                        : throw Error();
                }
            }
            return (Accept("КАК") ? Next() : name, records);
        }

        private static Record Balance(Register register, IEnumerable<Record> movements)
        {
            var balance = register.Dimensions.ToDictionary(d => d, d => movements.First()[d]);
            foreach (var resource in register.Resources)
            {
                balance[resource + "Остаток"] = Number(movements.Sum(m =>
                    Convert.ToDouble(m[resource] ?? 0) * (m.GetValueOrDefault("ВидДвижения")?.ToString() == "Расход" ? -1 : 1)));
            }
            return balance;
        }

        private Expr Condition()
        {
            var parts = new List<Expr> { Unary() };
            while (Accept("И")) parts.Add(Unary());
            return (row, rows) => parts.All(p => p(row, rows) is true);
        }

        private Expr Unary()
        {
            if (Accept("НЕ"))
            {
                var operand = Unary();
                return (row, rows) => operand(row, rows) is false;
            }
            var left = Operand();
            if (!Accept("=")) return left;
            var right = Operand();
            return (row, rows) => Same(left(row, rows), right(row, rows));
        }

        private Expr Operand()
        {
            var token = Next();
            if (token.StartsWith('&'))
            {
                return (_, _) => _parameters.TryGetValue(token[1..], out var value) ? value : throw new Exception($"Не установлено значение параметра \"{token[1..]}\"");
            }
            if (char.IsDigit(token[0]))
            {
                var number = Number(double.Parse(token, CultureInfo.InvariantCulture));
                return (_, _) => number;
            }
            if (token.StartsWith('"'))
            {
                return (_, _) => token.Trim('"');
            }
            if (Is(token, "ЕСТЬNULL"))
            {
                Expect("(");
                var value = Operand();
                Expect(",");
                var replacement = Operand();
                Expect(")");
                return (row, rows) => value(row, rows) ?? replacement(row, rows);
            }
            if (Is(token, "СУММА"))
            {
                Expect("(");
                var value = Operand();
                Expect(")");
                _aggregate = true;
                return (_, rows) =>
                {
                    var values = rows.Select(r => value(r, rows)).Where(v => v != null).ToList();
                    return values.Count == 0 ? null : Number(values.Sum(Convert.ToDouble));
                };
            }
            return Path(token);
        }

        /// <summary>alias.field.attribute…, or a field of whichever table has it.</summary>
        private Expr Path(string first)
        {
            var segments = new List<string> { first };
            while (Accept(".")) segments.Add(Next());
            return (row, _) =>
            {
                var i = segments.Count > 1 && row.ContainsKey(segments[0]) ? 1 : 0;
                var record = i == 1 ? row[segments[0]] : row.Values.FirstOrDefault(r => r.ContainsKey(segments[0]));
                if (record == null || !record.TryGetValue(segments[i], out var value))
                {
                    throw new Exception($"Поле не найдено \"{string.Join(".", segments)}\"");
                }
                for (i++; i < segments.Count; i++)
                {
                    // A step to a name the item does not hold, or past a value that is not a
                    // reference, gives null here, while the real query language rejects an unknown
                    // field when it compiles the text.
                    value = value is Ref reference ? (segments[i] == "Ссылка" ? reference : reference.Item?.Get(segments[i])) : null;
                }
                return value;
            };
        }

        private static bool Same(object? a, object? b) =>
            a is int or double && b is int or double ? Convert.ToDouble(a) == Convert.ToDouble(b) : a != null && a.Equals(b);

        private static object Number(double value) =>
            value == Math.Floor(value) && Math.Abs(value) <= int.MaxValue ? (object)(int)value : value;

        private static bool Is(string token, string keyword) => string.Equals(token, keyword, StringComparison.OrdinalIgnoreCase);

        private bool Accept(string keyword)
        {
            if (_pos < _tokens.Count && Is(_tokens[_pos], keyword))
            {
                _pos++;
                return true;
            }
            return false;
        }

        private void Expect(string keyword)
        {
            if (!Accept(keyword)) throw Error();
        }

        private string Next() => _pos < _tokens.Count ? _tokens[_pos++] : throw Error();

        private Exception Error() =>
            new($"Синтаксическая ошибка в запросе около \"{(_pos < _tokens.Count ? _tokens[_pos] : "конец текста")}\"");
    }
}
