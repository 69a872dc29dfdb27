// Stand-in for SQL Server Compact (System.Data.SqlServerCe): turns the SQL Server dialect that the
// project emits into SQLite statements. Only the constructs found in the project's own SQL are
// handled; everything else is passed on as written.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace System.Data.SqlServerCe
{
    internal enum TokenKind { Space, Literal, Quoted, Word, Number, Symbol }

    internal sealed class Token
    {
        public Token(TokenKind kind, string text) { Kind = kind; Text = text; }
        public TokenKind Kind { get; set; }
        public string Text { get; set; }
        public bool IsWord(string word) => Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;
        /// <summary>The bare name of an identifier token, quoted or not.</summary>
        public string Name => Kind == TokenKind.Quoted ? Text.Substring(1, Text.Length - 2).Replace("\"\"", "\"") : Text;
        public override string ToString() => Text;
    }

    /// <summary>One SQLite statement produced from the given text.</summary>
    internal sealed class TranslatedStatement
    {
        public string Sql;
        /// <summary>Parameter names the statement refers to, as written (with "@").</summary>
        public List<string> ParameterNames = new List<string>();
        /// <summary>Values for parameters the translation itself introduced.</summary>
        public Dictionary<string, object> OwnParameters = new Dictionary<string, object>();
        /// <summary>True for INSERT, UPDATE and DELETE, whose changed rows are counted.</summary>
        public bool Counts;
        /// <summary>Per result column: the table and column an aggregate reads, or null.</summary>
        public List<KeyValuePair<string, string>> AggregateSources = new List<KeyValuePair<string, string>>();
    }

    internal static class SqlCeDialect
    {
        /// <summary>SQLite text of GETDATE(): local time as yyyy-MM-dd HH:mm:ss.fff.</summary>
        private const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";

        private static readonly string[] TextTypes = { "nvarchar", "ntext", "uniqueidentifier" };

        public static List<TranslatedStatement> Translate(string sql)
        {
            var result = new List<TranslatedStatement>();
            foreach (var statement in Split(Lex(sql ?? "")))
            {
                if (statement.All(t => t.Kind == TokenKind.Space)) continue;
                result.AddRange(TranslateStatement(statement));
            }
            return result;
        }

        #region lexer

        internal static List<Token> Lex(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                    tokens.Add(new Token(TokenKind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '\'')
                {
                    i = ReadQuoted(sql, i, '\'', '\'');
                    tokens.Add(new Token(TokenKind.Literal, sql.Substring(start, i - start)));
                }
                else if (c == '"')
                {
                    i = ReadQuoted(sql, i, '"', '"');
                    tokens.Add(new Token(TokenKind.Quoted, sql.Substring(start, i - start)));
                }
                else if (c == '[')
                {
                    // [name] becomes "name".
                    i = ReadQuoted(sql, i, '[', ']');
                    string name = sql.Substring(start + 1, i - start - 2).Replace("]]", "]");
                    tokens.Add(new Token(TokenKind.Quoted, "\"" + name.Replace("\"", "\"\"") + "\""));
                }
                else if (char.IsLetter(c) || c == '_' || c == '@' || c == '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    tokens.Add(new Token(TokenKind.Word, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    if (two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||")
                    {
                        i += 2;
                        tokens.Add(new Token(TokenKind.Symbol, two));
                    }
                    else
                    {
                        i++;
                        tokens.Add(new Token(TokenKind.Symbol, c.ToString()));
                    }
                }
            }
            return tokens;
        }

        private static int ReadQuoted(string sql, int i, char open, char close)
        {
            i++;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close) { i += 2; continue; }
                    return i + 1;
                }
                i++;
            }
            throw new SqlCeException("Unterminated " + open + " in SQL text.");
        }

        private static IEnumerable<List<Token>> Split(List<Token> tokens)
        {
            var current = new List<Token>();
            int depth = 0;
            foreach (var t in tokens)
            {
                if (t.IsSymbol("(")) depth++;
                if (t.IsSymbol(")")) depth--;
                if (depth == 0 && t.IsSymbol(";"))
                {
                    yield return current;
                    current = new List<Token>();
                    continue;
                }
                current.Add(t);
            }
            yield return current;
        }

        private static string Render(IEnumerable<Token> tokens)
        {
            var sb = new StringBuilder();
            Token previous = null;
            foreach (var t in tokens)
            {
                // Two names next to each other ("[Account][nvarchar]") need a space between them.
                if (previous != null && IsName(previous) && IsName(t)) sb.Append(' ');
                sb.Append(t.Text);
                previous = t;
            }
            return sb.ToString();
        }

        private static bool IsName(Token t) => t.Kind == TokenKind.Word || t.Kind == TokenKind.Quoted || t.Kind == TokenKind.Number;

        /// <summary>Index of the next token that is not white space, or -1.</summary>
        private static int Next(List<Token> tokens, int i)
        {
            for (i++; i < tokens.Count; i++)
            {
                if (tokens[i].Kind != TokenKind.Space) return i;
            }
            return -1;
        }

        private static int Previous(List<Token> tokens, int i)
        {
            for (i--; i >= 0; i--)
            {
                if (tokens[i].Kind != TokenKind.Space) return i;
            }
            return -1;
        }

        private static bool Matches(List<Token> tokens, int i, params string[] words)
        {
            foreach (var w in words)
            {
                if (i < 0 || i >= tokens.Count) return false;
                if (w == "(" || w == ")" || w == "," || w == ".")
                {
                    if (!tokens[i].IsSymbol(w)) return false;
                }
                else if (!tokens[i].IsWord(w)) return false;
                i = Next(tokens, i);
            }
            return true;
        }

        private static List<Token> Significant(List<Token> tokens) => tokens.Where(t => t.Kind != TokenKind.Space).ToList();

        #endregion

        private static IEnumerable<TranslatedStatement> TranslateStatement(List<Token> tokens)
        {
            var words = Significant(tokens);

            // SET IDENTITY_INSERT t ON|OFF: SQLite takes explicit values for an INTEGER PRIMARY KEY
            // column at any time.
            if (words.Count >= 2 && words[0].IsWord("SET") && words[1].IsWord("IDENTITY_INSERT"))
            {
                // This stub drops the statement, so SQLite always accepts explicit values for the
                // key. SQL Server Compact rejects an explicit identity value unless
                // IDENTITY_INSERT is ON for that table.
                yield break;
            }

            // ALTER TABLE t ALTER COLUMN c IDENTITY (seed, step): the next generated value is seed.
            if (words.Count >= 11 && words[0].IsWord("ALTER") && words[1].IsWord("TABLE") && words[3].IsWord("ALTER")
                && words[4].IsWord("COLUMN") && words[6].IsWord("IDENTITY") && words[7].IsSymbol("("))
            {
                // Only the seed is used and the step is ignored; SQLite's AUTOINCREMENT always
                // adds 1, unlike SQL Server Compact, which honours the step.
                foreach (var s in Reseed(words[2].Name, long.Parse(words[8].Text, CultureInfo.InvariantCulture) - 1)) yield return s;
                yield break;
            }

            if (words.Count >= 2 && words[0].IsWord("CREATE") && words[1].IsWord("TABLE"))
            {
                tokens = CreateTable(tokens);
            }
            else if (words.Count >= 5 && words[0].IsWord("ALTER") && words[1].IsWord("TABLE") && words[3].IsWord("ADD"))
            {
                tokens = AddColumn(tokens);
            }
            else if (words.Count >= 2 && words[0].IsWord("CREATE") && (words[1].IsWord("UNIQUE") || words[1].IsWord("NONCLUSTERED")))
            {
                // SQLite has no clustered indexes.
                tokens = tokens.Where(t => !t.IsWord("NONCLUSTERED")).ToList();
            }
            else if (words.Count == 5 && words[0].IsWord("DROP") && words[1].IsWord("INDEX") && words[3].IsSymbol("."))
            {
                // DROP INDEX t.ix: SQLite index names are per database.
                tokens = new List<Token> { words[0], new Token(TokenKind.Space, " "), words[1], new Token(TokenKind.Space, " "), words[4] };
            }

            tokens = Expressions(tokens);
            tokens = OrderByColumns(tokens);
            tokens = Paging(tokens);

            var statement = new TranslatedStatement { Sql = Render(tokens) };
            statement.Counts = words.Count > 0 && (words[0].IsWord("INSERT") || words[0].IsWord("UPDATE") || words[0].IsWord("DELETE"));
            foreach (var t in tokens)
            {
                if (t.Kind == TokenKind.Word && t.Text.StartsWith("@", StringComparison.Ordinal) && !t.Text.StartsWith("@@", StringComparison.Ordinal)
                    && !statement.ParameterNames.Contains(t.Text, StringComparer.OrdinalIgnoreCase))
                {
                    statement.ParameterNames.Add(t.Text);
                }
            }
            statement.AggregateSources = AggregateSources(Significant(tokens));
            yield return statement;
        }

        private static IEnumerable<TranslatedStatement> Reseed(string table, long last)
        {
            var delete = new TranslatedStatement { Sql = "DELETE FROM sqlite_sequence WHERE name = @__table" };
            delete.ParameterNames.Add("@__table");
            delete.OwnParameters["@__table"] = table;
            yield return delete;
            var insert = new TranslatedStatement { Sql = "INSERT INTO sqlite_sequence (name, seq) VALUES (@__table, @__seq)" };
            insert.ParameterNames.Add("@__table");
            insert.ParameterNames.Add("@__seq");
            insert.OwnParameters["@__table"] = table;
            insert.OwnParameters["@__seq"] = last;
            yield return insert;
        }

        /// <summary>
        /// Column types lose their brackets, text and GUID columns compare without regard to case as
        /// SQL Server Compact does, and an IDENTITY column becomes an AUTOINCREMENT primary key (the
        /// separate PRIMARY KEY constraint on it is then left out).
        /// </summary>
        private static List<Token> CreateTable(List<Token> tokens)
        {
            int open = tokens.FindIndex(t => t.IsSymbol("("));
            int close = Matching(tokens, open);

            var items = new List<List<Token>>();
            var item = new List<Token>();
            int depth = 0;
            for (int i = open + 1; i < close; i++)
            {
                var t = tokens[i];
                if (t.IsSymbol("(")) depth++;
                if (t.IsSymbol(")")) depth--;
                if (depth == 0 && t.IsSymbol(","))
                {
                    items.Add(item);
                    item = new List<Token>();
                    continue;
                }
                item.Add(t);
            }
            items.Add(item);

            string identity = null;
            var columns = new List<List<Token>>();
            var constraints = new List<List<Token>>();
            foreach (var it in items)
            {
                var first = it.FirstOrDefault(t => t.Kind != TokenKind.Space);
                if (first == null) continue;
                if (first.IsWord("CONSTRAINT"))
                {
                    constraints.Add(it);
                    continue;
                }
                string name;
                bool isIdentity;
                columns.Add(ColumnDefinition(it, out name, out isIdentity));
                if (isIdentity) identity = name;
            }

            if (identity != null)
            {
                // PRIMARY KEY ([No]) on the identity column is already said by the column itself.
                constraints.RemoveAll(c =>
                {
                    var s = Significant(c);
                    int pk = s.FindIndex(t => t.IsWord("PRIMARY"));
                    if (pk < 0) return false;
                    var names = s.Skip(pk + 2).Where(t => t.Kind == TokenKind.Quoted || t.Kind == TokenKind.Word).ToList();
                    return names.Count == 1 && string.Equals(names[0].Name, identity, StringComparison.OrdinalIgnoreCase);
                });
            }

            var result = tokens.Take(open + 1).ToList();
            bool firstItem = true;
            foreach (var it in columns.Concat(constraints))
            {
                if (!firstItem) result.Add(new Token(TokenKind.Symbol, ","));
                result.AddRange(it);
                firstItem = false;
            }
            result.AddRange(tokens.Skip(close));
            return result;
        }

        /// <summary>
        /// Rewrites "name type[(n)] constraints". isIdentity tells an IDENTITY(1,1) column.
        /// </summary>
        private static List<Token> ColumnDefinition(List<Token> tokens, out string name, out bool isIdentity)
        {
            tokens = tokens.ToList();
            isIdentity = false;
            int n = Next(tokens, -1);
            name = tokens[n].Name;
            int type = Next(tokens, n);
            if (type < 0) return tokens;
            string typeName = tokens[type].Name;
            tokens[type] = new Token(TokenKind.Word, typeName);
            if (type == n + 1) tokens.Insert(type++, new Token(TokenKind.Space, " "));
            int end = type;
            int size = Next(tokens, type);
            if (size >= 0 && tokens[size].IsSymbol("(")) end = Matching(tokens, size);

            int id = tokens.FindIndex(t => t.IsWord("IDENTITY"));
            if (id > end)
            {
                isIdentity = true;
                int stop = Matching(tokens, Next(tokens, id));
                tokens.RemoveRange(id, stop - id + 1);
                tokens.RemoveRange(type, end - type + 1);
                // The seed and step of IDENTITY(seed, step) are dropped here, so a new table
                // counts 1, 2, 3; SQL Server Compact starts at the seed and adds the step.
                tokens.Insert(type, new Token(TokenKind.Word, "INTEGER PRIMARY KEY AUTOINCREMENT"));
                return tokens;
            }

            if (TextTypes.Contains(typeName.ToLowerInvariant()))
            {
                // SQLite's NOCASE folds only ASCII letters, so non-ASCII text still compares by
                // case here, unlike SQL Server Compact's default case-insensitive collation.
                tokens.Insert(end + 1, new Token(TokenKind.Word, " COLLATE NOCASE"));
            }
            return tokens;
        }

        /// <summary>ALTER TABLE t ADD c type ... becomes ALTER TABLE t ADD COLUMN c type ...</summary>
        private static List<Token> AddColumn(List<Token> tokens)
        {
            int add = tokens.FindIndex(t => t.IsWord("ADD"));
            string name;
            bool isIdentity;
            var column = ColumnDefinition(tokens.Skip(add + 1).ToList(), out name, out isIdentity);
            var result = tokens.Take(add + 1).ToList();
            result.Add(new Token(TokenKind.Word, " COLUMN"));
            result.AddRange(column);
            return result;
        }

        private static int Matching(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].IsSymbol("(")) depth++;
                if (tokens[i].IsSymbol(")"))
                {
                    depth--;
                    if (depth == 0) return i;
                }
            }
            throw new SqlCeException("Unbalanced parentheses in SQL text.");
        }

        /// <summary>
        /// @@IDENTITY, GETDATE(), string concatenation with + and the INFORMATION_SCHEMA views.
        /// </summary>
        private static List<Token> Expressions(List<Token> tokens)
        {
            var result = new List<Token>(tokens.Count);
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (t.IsWord("@@IDENTITY"))
                {
                    result.Add(new Token(TokenKind.Word, "last_insert_rowid()"));
                    continue;
                }
                if (t.IsWord("GETDATE") && Matches(tokens, Next(tokens, i), "(", ")"))
                {
                    result.Add(new Token(TokenKind.Word, Now));
                    i = Next(tokens, Next(tokens, i));
                    continue;
                }
                if (t.IsSymbol("+"))
                {
                    int p = Previous(tokens, i), n = Next(tokens, i);
                    // Only a + next to a string literal becomes ||. SQL Server Compact also
                    // concatenates two string columns or parameters with +, which SQLite treats as
                    // numeric addition.
                    if ((p >= 0 && tokens[p].Kind == TokenKind.Literal) || (n >= 0 && tokens[n].Kind == TokenKind.Literal))
                    {
                        result.Add(new Token(TokenKind.Symbol, "||"));
                        continue;
                    }
                }
                if (t.IsWord("INFORMATION_SCHEMA") && Matches(tokens, Next(tokens, i), "."))
                {
                    int view = Next(tokens, Next(tokens, i));
                    string text = null;
                    if (tokens[view].IsWord("TABLES"))
                        text = "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%')";
                    else if (tokens[view].IsWord("COLUMNS"))
                        text = "(SELECT m.name AS TABLE_NAME, p.name AS COLUMN_NAME FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')";
                    else if (tokens[view].IsWord("INDEXES"))
                        text = "(SELECT tbl_name AS TABLE_NAME, name AS INDEX_NAME FROM sqlite_master WHERE type = 'index' AND name NOT LIKE 'sqlite%')";
                    // These views give only the name columns shown, whereas SQL Server Compact's
                    // INFORMATION_SCHEMA views carry many more columns, such as DATA_TYPE.
                    if (text != null)
                    {
                        result.Add(new Token(TokenKind.Word, text));
                        i = view;
                        continue;
                    }
                }
                result.Add(t);
            }
            return result;
        }

        /// <summary>
        /// A bare ORDER BY name that the select list holds as alias.column is written as that
        /// column: SQL Server resolves it through the select list, SQLite calls it ambiguous when a
        /// joined table has a column of the same name.
        /// </summary>
        private static List<Token> OrderByColumns(List<Token> tokens)
        {
            tokens = tokens.ToList();
            var selects = new Dictionary<int, int>();
            var froms = new Dictionary<int, int>();
            int depth = 0;
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                if (t.IsSymbol("(")) depth++;
                else if (t.IsSymbol(")")) depth--;
                else if (t.IsWord("SELECT")) { selects[depth] = i; froms.Remove(depth); }
                else if (t.IsWord("FROM") && !froms.ContainsKey(depth)) froms[depth] = i;
                else if (t.IsWord("BY") && Previous(tokens, i) >= 0 && tokens[Previous(tokens, i)].IsWord("ORDER")
                    && selects.ContainsKey(depth) && froms.ContainsKey(depth))
                {
                    for (int j = Next(tokens, i); j >= 0; )
                    {
                        int after = Next(tokens, j);
                        bool bare = IsName(tokens[j]) && tokens[j].Kind != TokenKind.Number
                            && (after < 0 || tokens[after].IsSymbol(",") || tokens[after].IsWord("ASC") || tokens[after].IsWord("DESC") || tokens[after].IsWord("OFFSET") || tokens[after].IsSymbol(")"));
                        if (bare)
                        {
                            for (int k = selects[depth]; k < froms[depth]; k++)
                            {
                                int dot = Previous(tokens, k), alias = Previous(tokens, dot), end = Next(tokens, k);
                                if (IsName(tokens[k]) && string.Equals(tokens[k].Name, tokens[j].Name, StringComparison.OrdinalIgnoreCase)
                                    && dot >= 0 && tokens[dot].IsSymbol(".") && alias >= 0 && IsName(tokens[alias])
                                    && (tokens[end].IsSymbol(",") || end == froms[depth]))
                                {
                                    tokens.InsertRange(j, new[] { tokens[alias], tokens[dot] });
                                    after += 2;
                                    break;
                                }
                            }
                        }
                        // the next term starts after the next comma at this depth
                        int d = 0;
                        j = -1;
                        for (int k = after; k >= 0 && k < tokens.Count; k = Next(tokens, k))
                        {
                            if (tokens[k].IsSymbol("(")) d++;
                            else if (tokens[k].IsSymbol(")")) { if (d == 0) break; d--; }
                            else if (d == 0 && tokens[k].IsWord("OFFSET")) break;
                            else if (d == 0 && tokens[k].IsSymbol(",")) { j = Next(tokens, k); break; }
                        }
                    }
                }
            }
            return tokens;
        }

        /// <summary>
        /// TOP(n) after SELECT becomes LIMIT n at the end of that SELECT; OFFSET x ROWS [FETCH NEXT
        /// y ROWS ONLY] becomes LIMIT y|-1 OFFSET x.
        /// </summary>
        private static List<Token> Paging(List<Token> tokens)
        {
            tokens = tokens.ToList();
            for (int i = 0; i < tokens.Count; i++)
            {
                if (!tokens[i].IsWord("TOP")) continue;
                int p = Previous(tokens, i);
                if (p < 0 || !tokens[p].IsWord("SELECT")) continue;
                int v = Next(tokens, i);
                int last = v;
                if (tokens[v].IsSymbol("("))
                {
                    last = Matching(tokens, v);
                    v = Next(tokens, v);
                }
                var count = tokens[v];
                int after = last + 1;
                while (after < tokens.Count && tokens[after].Kind == TokenKind.Space) after++;
                tokens.RemoveRange(i, after - i);

                int depth = 0, end = tokens.Count;
                for (int j = i; j < tokens.Count; j++)
                {
                    if (tokens[j].IsSymbol("(")) depth++;
                    if (tokens[j].IsSymbol(")"))
                    {
                        if (depth == 0) { end = j; break; }
                        depth--;
                    }
                }
                tokens.InsertRange(end, new[] { new Token(TokenKind.Space, " "), new Token(TokenKind.Word, "LIMIT"), new Token(TokenKind.Space, " "), count });
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                if (!tokens[i].IsWord("OFFSET")) continue;
                int x = Next(tokens, i);
                int rows = Next(tokens, x);
                if (x < 0 || rows < 0 || !tokens[rows].IsWord("ROWS")) continue;
                var offset = tokens[x];
                var limit = new Token(TokenKind.Number, "-1");
                int last = rows;
                int fetch = Next(tokens, rows);
                if (fetch >= 0 && tokens[fetch].IsWord("FETCH"))
                {
                    int y = Next(tokens, Next(tokens, fetch));
                    limit = tokens[y];
                    last = Next(tokens, Next(tokens, y));
                }
                tokens.RemoveRange(i, last - i + 1);
                tokens.InsertRange(i, new[] { new Token(TokenKind.Word, "LIMIT"), new Token(TokenKind.Space, " "), limit, new Token(TokenKind.Space, " "), new Token(TokenKind.Word, "OFFSET"), new Token(TokenKind.Space, " "), offset });
            }
            return tokens;
        }

        /// <summary>
        /// For SELECT MAX/SUM(column) ... FROM table: which table and column each result
        /// column aggregates, so that the result keeps the column's declared type as SQL Server
        /// gives it. SQLite reports no type for an expression.
        /// </summary>
        private static List<KeyValuePair<string, string>> AggregateSources(List<Token> words)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (words.Count == 0 || !words[0].IsWord("SELECT")) return result;
            int depth = 0, from = -1;
            var items = new List<List<Token>> { new List<Token>() };
            for (int i = 1; i < words.Count; i++)
            {
                var t = words[i];
                if (t.IsSymbol("(")) depth++;
                if (t.IsSymbol(")")) depth--;
                if (depth == 0 && t.IsWord("FROM")) { from = i; break; }
                if (depth == 0 && t.IsSymbol(",")) { items.Add(new List<Token>()); continue; }
                items[items.Count - 1].Add(t);
            }
            string table = from >= 0 && from + 1 < words.Count && (words[from + 1].Kind == TokenKind.Word || words[from + 1].Kind == TokenKind.Quoted) ? words[from + 1].Name : null;
            foreach (var item in items)
            {
                string column = null;
                if (table != null && item.Count >= 4 && (item[0].IsWord("MAX") || item[0].IsWord("SUM")) && item[1].IsSymbol("("))
                {
                    int close = item.FindIndex(t => t.IsSymbol(")"));
                    if (close >= 3)
                    {
                        var name = item[close - 1];
                        if (name.Kind == TokenKind.Word || name.Kind == TokenKind.Quoted) column = name.Name;
                    }
                }
                result.Add(new KeyValuePair<string, string>(column == null ? null : table, column));
            }
            return result;
        }
    }
}
