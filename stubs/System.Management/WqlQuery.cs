// Stand-in for System.Management (WMI): a small WQL parser and evaluator over the platform.xml repository.
// Grammar: SELECT * | prop[, prop...] FROM class [WHERE condition], where a condition combines, with
// AND / OR / NOT and parentheses, "prop op literal" (op: = <> != < > <= >=), "prop [NOT] LIKE 'pattern'"
// (% any run, _ one char, [set]) and "prop IS [NOT] NULL". Strings compare case-insensitively, as in WMI.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal sealed class WqlQuery
    {
        private enum TokenKind { Identifier, String, Number, Symbol, End }

        private struct Token
        {
            internal TokenKind Kind;
            internal string Text;
        }

        private readonly List<Token> m_Tokens;
        private int m_Position;

        private readonly List<string> m_Selected;   // null for *
        private readonly string m_ClassName;
        private readonly Func<WmiClass, IDictionary<string, object>, bool> m_Condition;
        private readonly List<string> m_ConditionProperties = new List<string>();

        internal WqlQuery(string query)
        {
            m_Tokens = Tokenize(query);
            ExpectKeyword("SELECT");
            if (Accept("*"))
            {
                m_Selected = null;
            }
            else
            {
                m_Selected = new List<string> { ExpectIdentifier() };
                while (Accept(","))
                {
                    m_Selected.Add(ExpectIdentifier());
                }
            }
            ExpectKeyword("FROM");
            m_ClassName = ExpectIdentifier();
            m_Condition = AcceptKeyword("WHERE") ? ParseOr() : (c, v) => true;
            if (Peek.Kind != TokenKind.End)
            {
                throw new ManagementException("Invalid query");
            }
        }

        internal string ClassName
        {
            get { return m_ClassName; }
        }

        /// <summary>The instances of the class that meet the condition, holding the selected properties.</summary>
        internal ManagementObjectCollection Run(string namespacePath)
        {
            WmiClass wmiClass = WmiRepository.GetClass(namespacePath, m_ClassName);
            List<ManagementBaseObject> result = new List<ManagementBaseObject>();
            foreach (IDictionary<string, object> values in wmiClass.Instances)
            {
                if (Matches(wmiClass, values))
                {
                    result.Add(new ManagementObject(wmiClass, values, SelectedNames(wmiClass)));
                }
            }
            return new ManagementObjectCollection(result);
        }

        /// <summary>Checks the query's property names against the class, then evaluates the condition.</summary>
        internal bool Matches(WmiClass wmiClass, IDictionary<string, object> values)
        {
            SelectedNames(wmiClass);
            return m_Condition(wmiClass, values);
        }

        private ICollection<string> SelectedNames(WmiClass wmiClass)
        {
            foreach (string name in m_ConditionProperties.Concat(m_Selected ?? Enumerable.Empty<string>()))
            {
                if (wmiClass.Find(name) == null)
                {
                    throw new ManagementException("Invalid query");
                }
            }
            return m_Selected == null ? null : new HashSet<string>(m_Selected.Select(n => wmiClass.Find(n).Name));
        }

        #region Parser

        private Func<WmiClass, IDictionary<string, object>, bool> ParseOr()
        {
            var left = ParseAnd();
            while (AcceptKeyword("OR"))
            {
                var l = left;
                var r = ParseAnd();
                left = (c, v) => l(c, v) || r(c, v);
            }
            return left;
        }

        private Func<WmiClass, IDictionary<string, object>, bool> ParseAnd()
        {
            var left = ParseNot();
            while (AcceptKeyword("AND"))
            {
                var l = left;
                var r = ParseNot();
                left = (c, v) => l(c, v) && r(c, v);
            }
            return left;
        }

        private Func<WmiClass, IDictionary<string, object>, bool> ParseNot()
        {
            if (AcceptKeyword("NOT"))
            {
                var inner = ParseNot();
                return (c, v) => !inner(c, v);
            }
            if (Accept("("))
            {
                var inner = ParseOr();
                Expect(")");
                return inner;
            }
            return ParsePredicate();
        }

        private Func<WmiClass, IDictionary<string, object>, bool> ParsePredicate()
        {
            string property = ExpectIdentifier();
            m_ConditionProperties.Add(property);
            Func<IDictionary<string, object>, object> get = values =>
            {
                object value;
                values.TryGetValue(property, out value);
                return value;
            };

            if (AcceptKeyword("IS"))
            {
                bool not = AcceptKeyword("NOT");
                ExpectKeyword("NULL");
                return (c, v) => (get(v) == null) != not;
            }

            bool notLike = AcceptKeyword("NOT");
            if (notLike || AcceptKeyword("LIKE"))
            {
                if (notLike)
                {
                    ExpectKeyword("LIKE");
                }
                Token pattern = Next();
                if (pattern.Kind != TokenKind.String)
                {
                    throw new ManagementException("Invalid query");
                }
                Regex regex = LikeToRegex(pattern.Text);
                return (c, v) =>
                {
                    string s = get(v) as string;
                    return s != null && regex.IsMatch(s) != notLike;
                };
            }

            Token op = Next();
            if (op.Kind != TokenKind.Symbol || !new[] { "=", "<>", "!=", "<", ">", "<=", ">=" }.Contains(op.Text))
            {
                throw new ManagementException("Invalid query");
            }
            Token literal = Next();
            object constant = Literal(literal);
            return (c, v) =>
            {
                int? order = Compare(get(v), constant);
                if (order == null)
                {
                    return false;
                }
                switch (op.Text)
                {
                    case "=": return order == 0;
                    case "<>":
                    case "!=": return order != 0;
                    case "<": return order < 0;
                    case ">": return order > 0;
                    case "<=": return order <= 0;
                    default: return order >= 0;
                }
            };
        }

        private static object Literal(Token token)
        {
            switch (token.Kind)
            {
                case TokenKind.String:
                    return token.Text;
                case TokenKind.Number:
                    return token.Text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                        ? (decimal)ulong.Parse(token.Text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture)
                        : decimal.Parse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture);
                case TokenKind.Identifier:
                    if (string.Equals(token.Text, "TRUE", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                    if (string.Equals(token.Text, "FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                    break;
            }
            throw new ManagementException("Invalid query");
        }

        /// <summary>Orders a property value against a constant; null when they cannot be compared (NULL, arrays, mixed kinds).</summary>
        private static int? Compare(object value, object constant)
        {
            if (value == null || value is Array)
            {
                return null;
            }
            if (value is string || value is char)
            {
                string s = constant as string;
                return s == null ? (int?)null : string.Compare(value.ToString(), s, StringComparison.OrdinalIgnoreCase);
            }
            if (value is bool)
            {
                return constant is bool ? ((bool)value).CompareTo((bool)constant) : (int?)null;
            }
            decimal number;
            if (constant is decimal)
            {
                number = (decimal)constant;
            }
            else if (!(constant is string) || !decimal.TryParse((string)constant, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
            {
                return null;
            }
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture).CompareTo(number);
        }

        private static Regex LikeToRegex(string pattern)
        {
            StringBuilder regex = new StringBuilder("^");
            for (int i = 0; i < pattern.Length; i++)
            {
                char ch = pattern[i];
                int close = ch == '[' ? pattern.IndexOf(']', i + 1) : -1;
                if (ch == '%')
                {
                    regex.Append(".*");
                }
                else if (ch == '_')
                {
                    regex.Append('.');
                }
                else if (close > i)
                {
                    regex.Append(pattern, i, close - i + 1);
                    i = close;
                }
                else
                {
                    regex.Append(Regex.Escape(ch.ToString()));
                }
            }
            return new Regex(regex.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        #endregion

        #region Tokens

        private Token Peek
        {
            get { return m_Tokens[m_Position]; }
        }

        private Token Next()
        {
            Token token = m_Tokens[m_Position];
            if (token.Kind != TokenKind.End)
            {
                m_Position++;
            }
            return token;
        }

        private bool Accept(string symbol)
        {
            if (Peek.Kind == TokenKind.Symbol && Peek.Text == symbol)
            {
                m_Position++;
                return true;
            }
            return false;
        }

        private void Expect(string symbol)
        {
            if (!Accept(symbol))
            {
                throw new ManagementException("Invalid query");
            }
        }

        private bool AcceptKeyword(string keyword)
        {
            if (Peek.Kind == TokenKind.Identifier && string.Equals(Peek.Text, keyword, StringComparison.OrdinalIgnoreCase))
            {
                m_Position++;
                return true;
            }
            return false;
        }

        private void ExpectKeyword(string keyword)
        {
            if (!AcceptKeyword(keyword))
            {
                throw new ManagementException("Invalid query");
            }
        }

        private string ExpectIdentifier()
        {
            Token token = Next();
            if (token.Kind != TokenKind.Identifier)
            {
                throw new ManagementException("Invalid query");
            }
            return token.Text;
        }

        /// <summary>Splits WQL into identifiers, quoted strings (backslash escapes the next char), numbers and symbols.</summary>
        private static List<Token> Tokenize(string text)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (char.IsWhiteSpace(ch))
                {
                    i++;
                }
                else if (char.IsLetter(ch) || ch == '_')
                {
                    int start = i;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    {
                        i++;
                    }
                    tokens.Add(new Token { Kind = TokenKind.Identifier, Text = text.Substring(start, i - start) });
                }
                else if (char.IsDigit(ch) || (ch == '-' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                {
                    int start = i++;
                    while (i < text.Length && (char.IsLetterOrDigit(text[i]) || text[i] == '.'))
                    {
                        i++;
                    }
                    tokens.Add(new Token { Kind = TokenKind.Number, Text = text.Substring(start, i - start) });
                }
                else if (ch == '\'' || ch == '"')
                {
                    StringBuilder s = new StringBuilder();
                    i++;
                    while (i < text.Length && text[i] != ch)
                    {
                        if (text[i] == '\\' && i + 1 < text.Length)
                        {
                            i++;
                        }
                        s.Append(text[i++]);
                    }
                    if (i++ >= text.Length)
                    {
                        throw new ManagementException("Invalid query");
                    }
                    tokens.Add(new Token { Kind = TokenKind.String, Text = s.ToString() });
                }
                else
                {
                    string two = i + 1 < text.Length ? text.Substring(i, 2) : null;
                    string symbol = two == "<>" || two == "!=" || two == "<=" || two == ">=" ? two : ch.ToString();
                    if (symbol.Length == 1 && "*,()=<>".IndexOf(ch) < 0)
                    {
                        throw new ManagementException("Invalid query");
                    }
                    tokens.Add(new Token { Kind = TokenKind.Symbol, Text = symbol });
                    i += symbol.Length;
                }
            }
            tokens.Add(new Token { Kind = TokenKind.End });
            return tokens;
        }

        #endregion
    }
}
