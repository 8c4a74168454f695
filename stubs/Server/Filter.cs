// Stand-in for the app's back end (see Program.cs): the evaluator of the `filter`, `sort`, `page`
// and `limit` query parameters, for exactly the expression forms the app sends, e.g.
//   modified_at >= '2024-01-01T00:00:00Z' and is_deleted in (0,1)
//   tracking_number in (1Z999AA10123456784, 9400111899223197428490) and type=1
//   is_enabled=1
// Grammar: expr := and ('or' and)* ; and := term ('and' term)* ;
//          term := '(' expr ')' | field op value | field ['not'] 'in' '(' value (',' value)* ')'
//                  | field 'is' ['not'] 'null'
// op is one of = != <> >= <= > <; a value is a '...' string or a bare word (numbers and unquoted
// tracking numbers alike).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FensaZo.Stubs.Server
{
    public static class Filter
    {
        /// <summary>
        /// Turns a filter expression into a predicate over stored rows. An empty expression
        /// accepts every row; a malformed one throws FormatException (answered as 400).
        /// </summary>
        public static Func<JsonObject, bool> Parse(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
                return row => true;
            var parser = new Parser(Tokenize(expression));
            var predicate = parser.ParseOr();
            if (!parser.AtEnd)
                throw new FormatException("Unexpected '" + parser.Peek + "' in filter");
            return predicate;
        }

        /// <summary>
        /// Orders rows by a sort parameter: comma-separated fields, each optionally prefixed with
        /// '-' or followed by 'desc'/'asc'.
        /// </summary>
        public static IEnumerable<JsonObject> Sort(IEnumerable<JsonObject> rows, string sort)
        {
            if (string.IsNullOrWhiteSpace(sort))
                return rows;
            IOrderedEnumerable<JsonObject> ordered = null;
            foreach (var part in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var field = words[0];
                var desc = field.StartsWith("-") || (words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase));
                field = field.TrimStart('-', '+');
                var comparer = Comparer<JsonNode>.Create(CompareNodes);
                Func<JsonObject, JsonNode> key = r => r[field];
                if (ordered == null)
                    ordered = desc ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer);
                else
                    ordered = desc ? ordered.ThenByDescending(key, comparer) : ordered.ThenBy(key, comparer);
            }
            return ordered ?? rows;
        }

        /// <summary>
        /// Zero-based page of `limit` rows; no limit means every row.
        /// </summary>
        public static IEnumerable<JsonObject> Page(IEnumerable<JsonObject> rows, int? page, int? limit)
        {
            if (limit == null || limit <= 0)
                return rows;
            return rows.Skip(Math.Max(page ?? 0, 0) * limit.Value).Take(limit.Value);
        }

        static int CompareNodes(JsonNode a, JsonNode b)
        {
            if (a == null && b == null) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            return Compare(a, Text(b)) ?? 0;
        }

        /// <summary>
        /// Compares a stored value with a literal: numerically when both are numbers (booleans
        /// count as 0/1), as UTC instants when both are ISO dates, else as case-insensitive text.
        /// Null when the stored value is null.
        /// </summary>
        public static int? Compare(JsonNode node, string literal)
        {
            if (node == null)
                return null;
            var text = Text(node);
            if (TryNumber(node, text, out var x) && double.TryParse(literal, NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                return x.CompareTo(y);
            if (TryDate(text, out var d1) && TryDate(literal, out var d2))
                return d1.CompareTo(d2);
            return string.Compare(text, literal, StringComparison.OrdinalIgnoreCase);
        }

        public static string Text(JsonNode node)
        {
            if (node == null) return null;
            if (node is JsonValue v)
            {
                if (v.TryGetValue<string>(out var s)) return s;
                if (v.TryGetValue<bool>(out var b)) return b ? "1" : "0";
            }
            return node.ToJsonString();
        }

        static bool TryNumber(JsonNode node, string text, out double value)
        {
            value = 0;
            if (node is JsonValue v && v.GetValueKind() == JsonValueKind.String)
                return Regex.IsMatch(text, @"^-?\d+(\.\d+)?$") && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public static bool TryDate(string text, out DateTime value)
        {
            value = default(DateTime);
            if (text == null || !Regex.IsMatch(text, @"^\d{4}-\d{2}-\d{2}"))
                return false;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out value);
        }

        enum Kind { Word, Str, Op, LParen, RParen, Comma }

        class Token
        {
            public Kind Kind;
            public string Text;
            public override string ToString() { return Text; }
        }

        static List<Token> Tokenize(string s)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '(') { tokens.Add(new Token { Kind = Kind.LParen, Text = "(" }); i++; continue; }
                if (c == ')') { tokens.Add(new Token { Kind = Kind.RParen, Text = ")" }); i++; continue; }
                if (c == ',') { tokens.Add(new Token { Kind = Kind.Comma, Text = "," }); i++; continue; }
                if (c == '\'' || c == '"')
                {
                    var sb = new StringBuilder();
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == c)
                        {
                            // a doubled quote stands for one quote inside the string
                            if (i + 1 < s.Length && s[i + 1] == c) { sb.Append(c); i += 2; continue; }
                            break;
                        }
                        sb.Append(s[i++]);
                    }
                    if (i >= s.Length) throw new FormatException("Unterminated string in filter");
                    i++;
                    tokens.Add(new Token { Kind = Kind.Str, Text = sb.ToString() });
                    continue;
                }
                if ("=!<>".IndexOf(c) >= 0)
                {
                    var op = s.Substring(i, i + 1 < s.Length && "=>".IndexOf(s[i + 1]) >= 0 && c != '=' ? 2 : 1);
                    tokens.Add(new Token { Kind = Kind.Op, Text = op });
                    i += op.Length;
                    continue;
                }
                int start = i;
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && "(),'\"=!<>".IndexOf(s[i]) < 0) i++;
                tokens.Add(new Token { Kind = Kind.Word, Text = s.Substring(start, i - start) });
            }
            return tokens;
        }

        class Parser
        {
            readonly List<Token> tokens;
            int pos;

            public Parser(List<Token> tokens) { this.tokens = tokens; }

            public bool AtEnd { get { return pos >= tokens.Count; } }
            public Token Peek { get { return AtEnd ? null : tokens[pos]; } }

            bool IsWord(string word)
            {
                return !AtEnd && tokens[pos].Kind == Kind.Word && tokens[pos].Text.Equals(word, StringComparison.OrdinalIgnoreCase);
            }

            Token Next(Kind? kind = null)
            {
                if (AtEnd) throw new FormatException("Filter ends too early");
                var t = tokens[pos++];
                if (kind != null && t.Kind != kind) throw new FormatException("Unexpected '" + t.Text + "' in filter");
                return t;
            }

            public Func<JsonObject, bool> ParseOr()
            {
                var left = ParseAnd();
                while (IsWord("or"))
                {
                    pos++;
                    var l = left; var r = ParseAnd();
                    left = row => l(row) || r(row);
                }
                return left;
            }

            Func<JsonObject, bool> ParseAnd()
            {
                var left = ParseTerm();
                while (IsWord("and"))
                {
                    pos++;
                    var l = left; var r = ParseTerm();
                    left = row => l(row) && r(row);
                }
                return left;
            }

            Func<JsonObject, bool> ParseTerm()
            {
                if (Peek != null && Peek.Kind == Kind.LParen)
                {
                    pos++;
                    var inner = ParseOr();
                    Next(Kind.RParen);
                    return inner;
                }
                var field = Next(Kind.Word).Text;
                if (IsWord("is"))
                {
                    pos++;
                    bool not = false;
                    if (IsWord("not")) { pos++; not = true; }
                    if (!IsWord("null")) throw new FormatException("Expected null after is");
                    pos++;
                    return row => (row[field] == null) != not;
                }
                bool negate = false;
                if (IsWord("not")) { pos++; negate = true; }
                if (IsWord("in"))
                {
                    pos++;
                    Next(Kind.LParen);
                    var values = new List<string>();
                    while (true)
                    {
                        var v = Next();
                        if (v.Kind == Kind.RParen && values.Count == 0) break;
                        if (v.Kind != Kind.Word && v.Kind != Kind.Str) throw new FormatException("Unexpected '" + v.Text + "' in list");
                        values.Add(v.Text);
                        var sep = Next();
                        if (sep.Kind == Kind.RParen) break;
                        if (sep.Kind != Kind.Comma) throw new FormatException("Expected ',' in list");
                    }
                    return row => values.Any(v => Compare(row[field], v) == 0) != negate;
                }
                if (negate) throw new FormatException("Expected in after not");
                var op = Next(Kind.Op).Text;
                var lit = Next();
                if (lit.Kind != Kind.Word && lit.Kind != Kind.Str) throw new FormatException("Expected a value after " + op);
                var literal = lit.Text;
                switch (op)
                {
                    case "=": return row => Compare(row[field], literal) == 0;
                    case "!=":
                    case "<>": return row => { var c = Compare(row[field], literal); return c != null && c != 0; };
                    case ">=": return row => Compare(row[field], literal) >= 0;
                    case "<=": return row => Compare(row[field], literal) <= 0;
                    case ">": return row => Compare(row[field], literal) > 0;
                    case "<": return row => Compare(row[field], literal) < 0;
                }
                throw new FormatException("Unknown operator " + op);
            }
        }
    }
}
