// Part of the stand-in for the Advantage .NET data provider: splits ADS SQL into tokens and
// rewrites the ADS forms this project sends into SQLite's.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Advantage.Data.Provider
{
    internal enum TokenKind
    {
        Word,
        Bracket,
        Quoted,
        String,
        Number,
        Symbol,
        Space
    }

    internal class Token
    {
        public Token(TokenKind kind, string text)
        {
            Kind = kind;
            Text = text;
        }

        public TokenKind Kind { get; }

        public string Text { get; set; }

        /// <summary>
        /// The text inside [..], ".." or '..', or the word itself.
        /// </summary>
        public string Name
        {
            get
            {
                switch (Kind)
                {
                    case TokenKind.Bracket: return Text.Substring(1, Text.Length - 2).Replace("]]", "]");
                    case TokenKind.Quoted: return Text.Substring(1, Text.Length - 2).Replace("\"\"", "\"");
                    case TokenKind.String: return Text.Substring(1, Text.Length - 2).Replace("''", "'");
                    default: return Text;
                }
            }
        }

        public bool Is(string word) => Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);

        public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Text == symbol;

        public bool IsName => Kind == TokenKind.Word || Kind == TokenKind.Bracket || Kind == TokenKind.Quoted;

        public override string ToString() => Text;
    }

    internal static class AdsSql
    {
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "JOIN", "INNER", "LEFT", "RIGHT", "OUTER",
            "FULL", "CROSS", "ON", "AND", "OR", "NOT", "UNION", "AS", "SET", "VALUES", "INTO", "WHEN", "THEN",
            "ELSE", "END", "LIMIT", "BY", "USING", "IS", "NULL", "IN", "LIKE", "EXISTS", "CASE", "DISTINCT"
        };

        private static readonly HashSet<string> StringFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TRIM", "LTRIM", "RTRIM", "UPPER", "LOWER", "UCASE", "LCASE", "SUBSTRING", "LEFT", "RIGHT", "CHAR", "SPACE"
        };

        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                var start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                    tokens.Add(new Token(TokenKind.Space, sql.Substring(start, i - start)));
                }
                else if (c == '[' || c == '"' || c == '\'')
                {
                    var close = c == '[' ? ']' : c;
                    i++;
                    while (i < sql.Length)
                    {
                        if (sql[i] == close)
                        {
                            if (i + 1 < sql.Length && sql[i + 1] == close)
                            {
                                i += 2;
                                continue;
                            }
                            break;
                        }
                        i++;
                    }
                    i = Math.Min(i + 1, sql.Length);
                    var kind = c == '[' ? TokenKind.Bracket : c == '"' ? TokenKind.Quoted : TokenKind.String;
                    tokens.Add(new Token(kind, sql.Substring(start, i - start)));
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
                    var two = i + 1 < sql.Length ? sql.Substring(i, 2) : null;
                    var length = two == "<>" || two == "<=" || two == ">=" || two == "!=" || two == "||" ? 2 : 1;
                    tokens.Add(new Token(TokenKind.Symbol, sql.Substring(i, length)));
                    i += length;
                }
            }
            return tokens;
        }

        /// <summary>
        /// Puts each :name placeholder's value in its place, as a string literal or NULL.
        /// </summary>
        public static List<Token> Bind(List<Token> tokens, List<AdsParameter> parameters)
        {
            // Only :name placeholders are replaced, and each value is written into the SQL text as
            // a quoted literal of its invariant-culture string form, or as NULL, whereas the
            // Advantage provider passes parameter values with their types rather than as text.
            for (var i = tokens.Count - 2; i >= 0 && parameters.Count > 0; i--)
            {
                if (tokens[i].IsSymbol(":") && tokens[i + 1].Kind == TokenKind.Word)
                {
                    var parameter = parameters.FirstOrDefault(p => string.Equals(p.ParameterName.TrimStart(':'), tokens[i + 1].Text, StringComparison.OrdinalIgnoreCase))
                        ?? throw new AdsException("No value was given for :" + tokens[i + 1].Text, AdsError.SqlError);
                    tokens[i] = parameter.Value == null || parameter.Value is DBNull
                        ? new Token(TokenKind.Word, "NULL")
                        : new Token(TokenKind.String, Literal(Convert.ToString(parameter.Value, CultureInfo.InvariantCulture)));
                    tokens.RemoveAt(i + 1);
                }
            }
            return tokens;
        }

        public static string Join(IEnumerable<Token> tokens) => string.Concat(tokens.Select(t => t.Text));

        /// <summary>
        /// Joins tokens with spaces between them, for text that is tokenized again.
        /// </summary>
        public static string JoinSpaced(IEnumerable<Token> tokens) => string.Join(" ", tokens.Select(t => t.Text));

        /// <summary>
        /// Joins tokens with a space only where two words would otherwise run together.
        /// </summary>
        public static string JoinTight(IEnumerable<Token> tokens)
        {
            var text = new StringBuilder();
            Token previous = null;
            foreach (var token in tokens)
            {
                if (previous != null && (token.Kind == TokenKind.Word || token.Kind == TokenKind.Number) &&
                    (previous.Kind == TokenKind.Word || previous.Kind == TokenKind.Number || previous.IsSymbol(")")))
                {
                    text.Append(' ');
                }
                text.Append(token.Text);
                previous = token;
            }
            return text.ToString();
        }

        public static string Quote(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        public static string Literal(string value) => "'" + value.Replace("'", "''") + "'";

        /// <summary>
        /// Splits a script at the semicolons outside brackets, quotes and parentheses.
        /// </summary>
        public static List<List<Token>> SplitStatements(List<Token> tokens)
        {
            var statements = new List<List<Token>>();
            var current = new List<Token>();
            var depth = 0;
            foreach (var token in tokens)
            {
                if (token.IsSymbol("(")) depth++;
                if (token.IsSymbol(")")) depth--;
                if (depth == 0 && token.IsSymbol(";"))
                {
                    statements.Add(current);
                    current = new List<Token>();
                    continue;
                }
                current.Add(token);
            }
            statements.Add(current);
            return statements.Where(s => s.Any(t => t.Kind != TokenKind.Space)).ToList();
        }

        public static List<Token> Significant(IEnumerable<Token> tokens) => tokens.Where(t => t.Kind != TokenKind.Space).ToList();

        /// <summary>
        /// Index of the first token at parenthesis depth zero, at or after start, that matches.
        /// </summary>
        public static int FindTopLevel(List<Token> tokens, int start, Func<Token, bool> match)
        {
            var depth = 0;
            for (var i = start; i < tokens.Count; i++)
            {
                if (depth == 0 && match(tokens[i])) return i;
                if (tokens[i].IsSymbol("(")) depth++;
                if (tokens[i].IsSymbol(")")) depth--;
            }
            return -1;
        }

        /// <summary>
        /// Splits a token run at its top-level commas.
        /// </summary>
        public static List<List<Token>> SplitCommas(List<Token> tokens)
        {
            var parts = new List<List<Token>>();
            var start = 0;
            int comma;
            while ((comma = FindTopLevel(tokens, start, t => t.IsSymbol(","))) >= 0)
            {
                parts.Add(tokens.GetRange(start, comma - start));
                start = comma + 1;
            }
            parts.Add(tokens.GetRange(start, tokens.Count - start));
            return parts;
        }

        /// <summary>
        /// Rewrites one ordinary statement (SELECT, INSERT, UPDATE, DELETE) for SQLite. Table names
        /// in table positions go through resolveTable; other bracketed names stay, as SQLite reads
        /// them as names too (a double-quoted name it does not know would be taken as text).
        /// </summary>
        public static string Rewrite(List<Token> statement, Func<Token, string> resolveTable)
        {
            var tokens = Significant(statement).Select(t => new Token(t.Kind, t.Text)).ToList();
            NameExpressionColumns(tokens);
            MoveTopToLimit(tokens);

            var output = new List<string>();
            var fromDepth = new Stack<int>();
            var depth = 0;
            for (var i = 0; i < tokens.Count; i++)
            {
                var token = tokens[i];
                var previous = i > 0 ? tokens[i - 1] : null;
                var next = i + 1 < tokens.Count ? tokens[i + 1] : null;

                if (token.IsSymbol("(")) depth++;
                if (token.IsSymbol(")"))
                {
                    while (fromDepth.Count > 0 && fromDepth.Peek() >= depth) fromDepth.Pop();
                    depth--;
                }
                if (token.Is("FROM")) fromDepth.Push(depth);
                if (fromDepth.Count > 0 && fromDepth.Peek() == depth &&
                    (token.Is("WHERE") || token.Is("GROUP") || token.Is("ORDER") || token.Is("HAVING") || token.Is("UNION") || token.Is("LIMIT") || token.Is("SET")))
                {
                    fromDepth.Pop();
                }

                var tablePosition = previous != null && token.IsName && !(token.Kind == TokenKind.Word && next != null && next.IsSymbol("(")) &&
                    (previous.Is("FROM") || previous.Is("JOIN") || previous.Is("INTO") || previous.Is("UPDATE") || previous.Is("TABLE") || previous.Is("USING") ||
                     (previous.IsSymbol(",") && fromDepth.Count > 0 && fromDepth.Peek() == depth)) &&
                    !(token.Kind == TokenKind.Word && Keywords.Contains(token.Text));

                if (tablePosition && next != null && next.IsSymbol(".") && i + 2 < tokens.Count && tokens[i + 2].IsName)
                {
                    // schema.table, such as system.tables
                    output.Add(resolveTable(new Token(TokenKind.Word, token.Name + "." + tokens[i + 2].Name)));
                    i += 2;
                }
                else if (tablePosition)
                {
                    output.Add(resolveTable(token));
                }
                else if (token.IsSymbol("+") && IsConcatenation(tokens, i))
                {
                    output.Add("||");
                }
                else if (token.Is("ads_default_ci") && previous != null && previous.Is("COLLATE"))
                {
                    // SQLite's NOCASE folds only ASCII letters, so other letters still compare by
                    // case after this rewrite.
                    output.Add("NOCASE");
                }
                else
                {
                    output.Add(token.Text);
                }
            }
            return string.Join(" ", output);
        }

        /// <summary>
        /// ADS joins strings with +; the operands around it tell strings from numbers.
        /// </summary>
        private static bool IsConcatenation(List<Token> tokens, int index)
        {
            // The choice rests only on a string literal or a listed string function call beside
            // the +, so two character columns joined with + stay a numeric addition in SQLite,
            // where ADS joins them as text.
            var before = index - 1;
            if (before >= 0 && tokens[before].Kind == TokenKind.String) return true;
            if (before >= 0 && tokens[before].IsSymbol(")"))
            {
                var depth = 0;
                for (var i = before; i >= 0; i--)
                {
                    if (tokens[i].IsSymbol(")")) depth++;
                    if (tokens[i].IsSymbol("(")) depth--;
                    if (depth == 0)
                    {
                        if (i > 0 && tokens[i - 1].Kind == TokenKind.Word && StringFunctions.Contains(tokens[i - 1].Text)) return true;
                        break;
                    }
                }
            }
            var after = index + 1;
            if (after < tokens.Count && tokens[after].Kind == TokenKind.String) return true;
            return after + 1 < tokens.Count && tokens[after].Kind == TokenKind.Word && StringFunctions.Contains(tokens[after].Text) && tokens[after + 1].IsSymbol("(");
        }

        /// <summary>
        /// SELECT TOP n becomes a LIMIT n at the end of that SELECT.
        /// </summary>
        private static void MoveTopToLimit(List<Token> tokens)
        {
            for (var i = 0; i < tokens.Count; i++)
            {
                if (!tokens[i].Is("SELECT")) continue;
                var topIndex = i + 1 < tokens.Count && tokens[i + 1].Is("DISTINCT") ? i + 2 : i + 1;
                if (topIndex + 1 >= tokens.Count || !tokens[topIndex].Is("TOP") || tokens[topIndex + 1].Kind != TokenKind.Number) continue;

                var count = tokens[topIndex + 1].Text;
                tokens.RemoveRange(topIndex, 2);
                var end = FindTopLevel(tokens, i, t => t.IsSymbol(")"));
                tokens.Insert(end < 0 ? tokens.Count : end, new Token(TokenKind.Word, "LIMIT " + count));
            }
        }

        /// <summary>
        /// An expression column with no name of its own is named EXPR, then EXPR_1 and so on, as
        /// ADS names them.
        /// </summary>
        private static void NameExpressionColumns(List<Token> tokens)
        {
            for (var i = 0; i < tokens.Count; i++)
            {
                if (!tokens[i].Is("SELECT")) continue;
                var start = i + 1;
                if (start < tokens.Count && tokens[start].Is("DISTINCT")) start++;
                var relativeFrom = FindTopLevel(tokens.GetRange(start, tokens.Count - start), 0, t => t.Is("FROM") || t.IsSymbol(")"));
                var end = relativeFrom < 0 ? tokens.Count : start + relativeFrom;

                var columns = SplitCommas(tokens.GetRange(start, end - start));
                var named = 0;
                var rebuilt = new List<Token>();
                foreach (var column in columns)
                {
                    if (rebuilt.Count > 0) rebuilt.Add(new Token(TokenKind.Symbol, ","));
                    rebuilt.AddRange(column);
                    if (IsExpression(column))
                    {
                        rebuilt.Add(new Token(TokenKind.Word, "AS"));
                        rebuilt.Add(new Token(TokenKind.Quoted, Quote(named == 0 ? "EXPR" : "EXPR_" + named)));
                        named++;
                    }
                }
                if (named == 0) continue;
                tokens.RemoveRange(start, end - start);
                tokens.InsertRange(start, rebuilt);
            }
        }

        private static bool IsExpression(List<Token> column)
        {
            if (column.Count == 0) return false;
            if (column.Count == 1) return !(column[0].IsName || column[0].IsSymbol("*"));
            // a.[x], a.*
            if (column.Count == 3 && column[0].IsName && column[1].IsSymbol(".") && (column[2].IsName || column[2].IsSymbol("*"))) return false;
            // An alias, with or without AS, names the column already.
            var last = column[column.Count - 1];
            var beforeLast = column[column.Count - 2];
            if (last.IsName && !Keywords.Contains(last.Text) && (beforeLast.Is("AS") || beforeLast.IsSymbol(")") || beforeLast.IsName)) return false;
            return true;
        }
    }
}
