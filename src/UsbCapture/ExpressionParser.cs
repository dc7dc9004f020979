/*
 * Compiles a filter expression string into a predicate over UsbPacket. Tokenize turns the text
 * into a flat token list that ends with an End sentinel. TokenReader parses that list by recursive
 * descent into a tree of LogicalNode, NotNode and ComparisonNode. Compile returns the root's
 * Evaluate method as the delegate. Binding runs from loosest to tightest as or, and, not, then
 * parenthesised groups and single field-operator-value comparisons. Malformed input raises
 * PacketFilterException while compiling, not while filtering.
 */
using App.Taskbar;
using Localization;

namespace UsbCapture;

public static class ExpressionParser
{
    /// <summary>
    /// A null or blank expression yields a predicate that accepts every packet. ExpectEnd runs
    /// after Parse so that trailing tokens are rejected: "a==1 b" throws instead of silently
    /// dropping "b".
    /// </summary>
    public static Func<UsbPacket, bool> Compile(string? expression)
    {
        if (string.IsNullOrWhiteSpace(expression))
            return _ => true;

        TokenReader parser = new(Tokenize(expression!));
        IExpressionNode root = parser.Parse();
        parser.ExpectEnd();
        return root.Evaluate;
    }

    /// <summary>
    /// Scans left to right with one character of lookahead. Two-character operators are tested
    /// before their one-character prefixes, so "&gt;=" is not split into "&gt;" and "=". A lone '='
    /// matches no branch and ends in the unexpected-character error.
    /// </summary>
    private static IReadOnlyList<Token2> Tokenize(string expression)
    {
        List<Token2> tokens = new();
        int i = 0;
        while (i < expression.Length)
        {
            char ch = expression[i];
            if (char.IsWhiteSpace(ch))
            {
                i++;
                continue;
            }

            if (ch == '(')
            {
                tokens.Add(new Token2(TokenKind.OpenParen, StringTable.OpenParenText()));
                i++;
                continue;
            }

            if (ch == ')')
            {
                tokens.Add(new Token2(TokenKind.CloseParen, StringTable.StringAt687()));
                i++;
                continue;
            }

            // '!' followed by '=' is the not-equals comparison. Any other '!' becomes a unary Not
            // token.
            if (ch == '!' && Match(expression, i, '='))
            {
                tokens.Add(new Token2(TokenKind.Comparison, StringTable.NotEqualsOperator()));
                i += 2;
                continue;
            }

            if (ch == '!' && !Match(expression, i, '='))
            {
                tokens.Add(new Token2(TokenKind.Not, StringTable.NotText()));
                i++;
                continue;
            }

            // Substring keeps the two-character operator as typed, and ComparisonNode later
            // matches that text against its operator strings.
            if ((ch is '=' or '>' or '<') && i + 1 < expression.Length && expression[i + 1] == '=')
            {
                tokens.Add(new Token2(TokenKind.Comparison, expression.Substring(i, 2)));
                i += 2;
                continue;
            }

            if (ch is '>' or '<')
            {
                tokens.Add(new Token2(TokenKind.Comparison, ch.ToString()));
                i++;
                continue;
            }

            // A single '&' or '|' fails these checks and falls through to the unexpected-character
            // error.
            if (ch == '&' && Match(expression, i, '&'))
            {
                tokens.Add(new Token2(TokenKind.And, StringTable.AndText()));
                i += 2;
                continue;
            }

            if (ch == '|' && Match(expression, i, '|'))
            {
                tokens.Add(new Token2(TokenKind.Or, StringTable.OrText()));
                i += 2;
                continue;
            }

            // ReadQuotedString moves i past the closing quote itself, so no increment follows
            // here.
            if (ch == '"')
            {
                tokens.Add(new Token2(TokenKind.Value, ReadQuotedString(expression, ref i)));
                continue;
            }

            // Words cover field names, bare numbers and hex literals. The contains keyword is
            // recognised case-insensitively and stored in its canonical text, so any casing of it
            // parses as the same operator.
            if (IsWordChar(ch))
            {
                int start = i;
                i++;
                while (i < expression.Length && IsWordChar(expression[i]))
                    i++;
                string text = expression.Substring(start, i - start);
                tokens.Add(string.Equals(text, StringTable.ContainsOperator(), StringComparison.OrdinalIgnoreCase)
                    ? new Token2(TokenKind.Comparison, StringTable.ContainsOperator())
                    : new Token2(TokenKind.Value, text));
                continue;
            }

            throw new PacketFilterException(StringTable.UnexpectedCharacterPrefix() + ch + StringTable.MessageSuffix());
        }

        // The End sentinel lets Current read without bounds checks. Every parser path stops or
        // throws on End, so position never moves past it.
        tokens.Add(new Token2(TokenKind.End, string.Empty));
        return tokens;
    }

    private static bool Match(string expression, int index, char expected)
        => index + 1 < expression.Length && expression[index + 1] == expected;

    /// <summary>
    /// Starts with index on the opening quote and leaves it just past the closing one. A backslash
    /// escapes the next character, mapping n, r and t to control characters and passing others
    /// through: the characters a, backslash, quote, b give a"b. Running out of input before a
    /// closing quote throws.
    /// </summary>
    private static string ReadQuotedString(string expression, ref int index)
    {
        index++;
        var sb = new System.Text.StringBuilder();
        while (index < expression.Length)
        {
            char ch = expression[index++];
            if (ch == '"') return sb.ToString();
            if (ch == '\\' && index < expression.Length)
            {
                char n = expression[index++];
                sb.Append(n switch
                {
                    '"' => '"',
                    '\\' => '\\',
                    'n' => '\n',
                    'r' => '\r',
                    't' => '\t',
                    _ => n
                });
            }
            else sb.Append(ch);
        }
        throw new PacketFilterException(StringTable.UnterminatedStringMessage());
    }

    private static bool IsWordChar(char ch)
        => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_' or ':' or 'x' or 'X';

    private enum TokenKind
    {
        Value,
        Comparison,
        And,
        Or,
        Not,
        OpenParen,
        CloseParen,
        End
    }

    private readonly record struct Token2(TokenKind Kind, string Text);

    private interface IExpressionNode
    {
        bool Evaluate(UsbPacket packet);
    }

    /// <summary>
    /// Recursive-descent parser over the token list. position is the index of the current token,
    /// and only Advance moves it.
    /// </summary>
    private sealed class TokenReader
    {
        private readonly IReadOnlyList<Token2> tokens;
        private int position;

        public TokenReader(IReadOnlyList<Token2> tokens)
        {
            this.tokens = tokens;
        }

        public IExpressionNode Parse()
        {
            return ParseOr();
        }

        public void ExpectEnd()
        {
            if (Current.Kind != TokenKind.End)
                throw new PacketFilterException(StringTable.UnexpectedTokenPrefix() + Current.Text + StringTable.MessageSuffix());
        }

        /// <summary>
        /// Builds left-associatively, so "a||b||c" becomes ((a||b)||c). Each operand comes from
        /// ParseAnd, so "x==1 || y==2 &amp;&amp; z==3" groups as x==1 || (y==2 &amp;&amp; z==3).
        /// </summary>
        private IExpressionNode ParseOr()
        {
            IExpressionNode left = ParseAnd();
            while (Current.Kind == TokenKind.Or)
            {
                Advance();
                IExpressionNode right = ParseAnd();
                left = new LogicalNode(left, right, false);
            }
            return left;
        }

        private IExpressionNode ParseAnd()
        {
            IExpressionNode left = ParseUnary();
            while (Current.Kind == TokenKind.And)
            {
                Advance();
                IExpressionNode right = ParseUnary();
                left = new LogicalNode(left, right, true);
            }
            return left;
        }

        /// <summary>
        /// Recurses so that stacked negations nest one NotNode per '!'. Because Not binds tighter
        /// than &amp;&amp; and ||, "!a==1 &amp;&amp; b==2" negates only the first comparison.
        /// </summary>
        private IExpressionNode ParseUnary()
        {
            if (Current.Kind == TokenKind.Not)
            {
                Advance();
                return new NotNode(ParseUnary());
            }

            return ParsePrimary();
        }

        /// <summary>
        /// A parenthesised group restarts at ParseOr, so any full expression can nest inside it;
        /// otherwise the only remaining form is a comparison.
        /// </summary>
        private IExpressionNode ParsePrimary()
        {
            if (Current.Kind == TokenKind.OpenParen)
            {
                Advance();
                IExpressionNode inner = ParseOr();
                Expect(TokenKind.CloseParen, StringTable.StringAt687());
                return inner;
            }

            return ParseComparison();
        }

        /// <summary>
        /// A comparison is exactly three tokens: field word, operator, value. The field name is
        /// passed through UsbPacket.GetKeyAlias before any packet lookup.
        /// </summary>
        private IExpressionNode ParseComparison()
        {
            Token2 field = Expect(TokenKind.Value, StringTable.FieldDescription());
            Token2 op = Expect(TokenKind.Comparison, StringTable.OperatorDescription());
            Token2 value = Expect(TokenKind.Value, StringTable.ValueDescription());
            string normalizedField = UsbPacket.GetKeyAlias(field.Text);
            return new ComparisonNode(normalizedField, op.Text, value.Text);
        }

        /// <summary>
        /// Throws with the expected description and the text actually found. On a match it consumes
        /// the token and returns it.
        /// </summary>
        private Token2 Expect(TokenKind kind, string description)
        {
            if (Current.Kind != kind)
                throw new PacketFilterException(StringTable.ExpectedPrefix() + description + StringTable.FoundInfix() + Current.Text + StringTable.MessageSuffix());
            return Advance();
        }

        private Token2 Advance() => tokens[position++];
        private Token2 Current => tokens[position];
    }

    private sealed class LogicalNode : IExpressionNode
    {
        private readonly IExpressionNode left;
        private readonly IExpressionNode right;
        private readonly bool isAnd;

        public LogicalNode(IExpressionNode left, IExpressionNode right, bool isAnd)
        {
            this.left = left;
            this.right = right;
            this.isAnd = isAnd;
        }

        /// <summary>
        /// &amp;&amp; and || short-circuit, so the right subtree is not evaluated once the left one
        /// decides the result.
        /// </summary>
        public bool Evaluate(UsbPacket packet)
            => isAnd ? left.Evaluate(packet) && right.Evaluate(packet) : left.Evaluate(packet) || right.Evaluate(packet);
    }

    private sealed class NotNode : IExpressionNode
    {
        private readonly IExpressionNode inner;

        public NotNode(IExpressionNode inner)
        {
            this.inner = inner;
        }

        public bool Evaluate(UsbPacket packet) => !inner.Evaluate(packet);
    }

    private sealed class ComparisonNode : IExpressionNode
    {
        private readonly string field;
        private readonly string op;
        private readonly LiteralValue value;

        /// <summary>
        /// The operator is lower-cased and the literal parsed once here, so Evaluate does no
        /// parsing per packet.
        /// </summary>
        public ComparisonNode(string field, string operatorText, string literalText)
        {
            this.field = field;
            op = operatorText.ToLowerInvariant();
            value = LiteralValue.Create(literalText);
        }

        /// <summary>
        /// Checks run in a fixed order. A field the packet lacks fails every operator, including
        /// not-equals, and contains always compares as text. A numeric field against a numeric
        /// literal compares as numbers, and everything else compares as strings. Example: field
        /// value 16 against literal 0x10 takes the numeric path and is equal.
        /// </summary>
        public bool Evaluate(UsbPacket packet)
        {
            if (!packet.TryGetDisplayValue(field, out FieldValue fieldValue))
                return false;

            // Both sides are whitespace-normalised first. AsText renders numeric literals in
            // invariant form, so contains 0x10 searches for 16.
            if (op == StringTable.ContainsOperator())
                return Normalize(fieldValue.Format()).Contains(Normalize(value.AsText()), StringComparison.OrdinalIgnoreCase);

            if (fieldValue.IsNumber && value.TryGetNumber(out double expectedNumber))
                return Compare(fieldValue.Number, expectedNumber);

            // Strings are ordered ordinally, ignoring case. For example, "abc" against "ABD" gives
            // ordered < 0, so a less-than comparison matches.
            string left = fieldValue.Format();
            string right = value.AsText();
            int ordered = string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            return op switch
            {
                _ when op == StringTable.GetCachedString12462() => ordered == 0,
                _ when op == StringTable.NotEqualsOperator() => ordered != 0,
                _ when op == StringTable.GreaterThanOperator() => ordered > 0,
                _ when op == StringTable.GetCachedString12463() => ordered >= 0,
                _ when op == StringTable.LessThanOperator() => ordered < 0,
                _ when op == StringTable.GetCachedString12464() => ordered <= 0,
                _ => false
            };
        }

        /// <summary>
        /// Equality and inequality use an absolute tolerance of 1e-7, so 1.00000005 counts as equal
        /// to 1. The ordering operators use exact CompareTo.
        /// </summary>
        private bool Compare(double left, double right)
        {
            int ordered = left.CompareTo(right);
            return op switch
            {
                _ when op == StringTable.GetCachedString12462() => Math.Abs(left - right) < 0.0000001,
                _ when op == StringTable.NotEqualsOperator() => Math.Abs(left - right) >= 0.0000001,
                _ when op == StringTable.GreaterThanOperator() => ordered > 0,
                _ when op == StringTable.GetCachedString12463() => ordered >= 0,
                _ when op == StringTable.LessThanOperator() => ordered < 0,
                _ when op == StringTable.GetCachedString12464() => ordered <= 0,
                _ => false
            };
        }

        /// <summary>
        /// Splits on space, tab, CR and LF, dropping empty pieces, then rejoins them with the
        /// separator from StringAt610. As a result, runs of whitespace and leading or trailing
        /// whitespace do not change contains results.
        /// </summary>
        private static string Normalize(string? text)
        {
            return string.Join(StringTable.StringAt610(), (text ?? string.Empty).Split((char[])[' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
        }
    }

    /// <summary>
    /// Keeps the literal's original text and, when it parses, a double. isNumber tells which view
    /// TryGetNumber and AsText use.
    /// </summary>
    private readonly struct LiteralValue
    {
        private readonly string text;
        private readonly double number;
        private readonly bool isNumber;

        private LiteralValue(string text, double number, bool isNumber)
        {
            this.text = text;
            this.number = number;
            this.isNumber = isNumber;
        }

        public static LiteralValue Create(string literal)
        {
            if (TryParseNumber(literal, out double value))
                return new LiteralValue(literal, value, true);

            return new LiteralValue(literal ?? string.Empty, 0, false);
        }

        public bool TryGetNumber(out double value)
        {
            value = number;
            return isNumber;
        }

        public string AsText()
        {
            return isNumber ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : text;
        }

        /// <summary>
        /// A prefixed literal is tried as unsigned hex first. If that fails, it falls back to
        /// invariant-culture float parsing, so the decimal point is '.' on any system locale and
        /// "1.5e3" gives 1500.
        /// </summary>
        private static bool TryParseNumber(string? text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            string trimmed = text.Trim();
            if (trimmed.StartsWith(StringTable.HexPrefix(), StringComparison.OrdinalIgnoreCase))
            {
                if (ulong.TryParse(trimmed[2..], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out ulong hex))
                {
                    value = hex;
                    return true;
                }
            }

            return double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
    }
}
