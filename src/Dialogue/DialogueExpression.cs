/*
 * Parses a small expression language from dialogue scripts into a tree of nodes once, then
 * evaluates that tree against an IDialogueScope as often as needed. Parse hands the text to a
 * recursive-descent Parser whose methods run from lowest to highest precedence: or, and, equality,
 * comparison, additive, multiplicative, unary, primary. Each node evaluates its children and
 * combines their DialogueValues, with Variable nodes reading from the scope and Call nodes trying
 * built-ins before the scope. Syntax errors throw FormatException at parse time, while an unknown
 * function fails only when it is evaluated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Dialogue
{
    /// <summary>
    /// An expression from a dialogue script: the bit inside (parentheses) and after <<if>>.
    ///
    ///     $gold >= 10 and $quest is "done"
    ///     chance(0.25)          random(1, 6)        min($hp, 3)
    ///
    /// Inside :
    ///     literals   42   3.5   "text"   'text'   true false null
    ///     $name   @flag   read from the scope; without a scope they read as null
    ///     ! not   and &amp;&amp;   or ||   &lt; &lt;= &gt; &gt;=   == != (is, is not)   + - * / %   ( )
    ///     functions  random()  random(min, max)  chance(p)  min  max  abs  round  floor  ceil
    ///                clamp  text(v)  number(v)  len(s)  lower  upper
    ///
    /// Any other function is handed to the scope.
    /// </summary>
    public sealed class DialogueExpression
    {
        /// <summary>
        /// The text exactly as passed to Parse, which may be null even though parsing used empty
        /// text; ToString returns it.
        /// </summary>
        public readonly string Source;
        /// <summary>
        /// Root of the parsed tree, fixed after construction, so one instance can be evaluated any
        /// number of times.
        /// </summary>
        private readonly Node _root;


        private DialogueExpression(string source, Node root)
        {
            Source = source;
            _root = root;
        }


        public override string ToString() => Source;


        public static DialogueExpression Parse(string source)
        {
            // A null source is parsed as empty text, which then fails in Primary with "expected a
            // value".
            var parser = new Parser(source ?? "");
            var root = parser.ParseAll();
            return new DialogueExpression(source, root);
        }


        public static bool TryParse(string source, out DialogueExpression expression,
            out string error)
        {
            // Only FormatException is caught, which is what the parser's Error produces; any other
            // exception passes through.
            try
            {
                expression = Parse(source);
                error = null;
                return true;
            }
            catch (FormatException problem)
            {
                expression = null;
                error = problem.Message;
                return false;
            }
        }


        /// <summary>
        /// The whole tree runs again on each call, so random(), chance() and scope lookups can give
        /// a new answer every time; with a null scope variables read as null and only built-in
        /// functions work.
        /// </summary>
        public DialogueValue Evaluate(IDialogueScope scope) => _root.Evaluate(scope);


        /// <summary>Evaluated as a condition.</summary>
        public bool Test(IDialogueScope scope) => Evaluate(scope).AsBool;


        /// <summary>Every variable and flag the expression looks at.</summary>
        public IEnumerable<string> Names()
        {
            // Each name is listed once, in the order first met from left to right, with its $ or @
            // prefix kept; names used inside function arguments are included too.
            var names = new List<string>();
            _root.Collect(names);
            return names;
        }


        // ---- built-in functions ----

        private static readonly Random Dice = new Random();


        /// <summary>True when the name is one of the built-ins.</summary>
        private static bool BuiltIn(string name, DialogueValue[] a, out DialogueValue result)
        {
            // Reads argument i as a number, with missing arguments counting as 0, so min(5)
            // compares 5 with 0 and returns 0.
            double N(int i) => i < a.Length ? a[i].AsNumber : 0;

            switch (name)
            {
                // With two or more arguments the bounds are sorted, truncated to int and made
                // inclusive: random(6, 1) becomes Dice.Next(1, 7), giving 1 to 6; with fewer it
                // returns a fraction from 0 up to but not including 1.
                case "random":
                    // Random is not thread-safe and Dice is shared by every expression, so each
                    // draw is taken under a lock.
                    lock (Dice)
                        result = a.Length >= 2
                            ? DialogueValue.Of((double)Dice.Next((int)Math.Min(N(0), N(1)),
                                                                 (int)Math.Max(N(0), N(1)) + 1))
                            : DialogueValue.Of(Dice.NextDouble());
                    return true;

                case "chance":
                    // chance(0.25) holds when the draw lands below 0.25; a p of 0 or less never
                    // holds and 1 or more always does.
                    lock (Dice)
                        result = DialogueValue.Of(Dice.NextDouble() < N(0));
                    return true;

                case "min":   result = DialogueValue.Of(Math.Min(N(0), N(1))); return true;
                case "max":   result = DialogueValue.Of(Math.Max(N(0), N(1))); return true;
                case "abs":   result = DialogueValue.Of(Math.Abs(N(0))); return true;
                // Midpoints round away from zero, so round(2.5) is 3 and round(-2.5) is -3 rather
                // than 2 and -2.
                case "round": result = DialogueValue.Of(Math.Round(N(0), MidpointRounding.AwayFromZero)); return true;
                case "floor": result = DialogueValue.Of(Math.Floor(N(0))); return true;
                case "ceil":  result = DialogueValue.Of(Math.Ceiling(N(0))); return true;
                // Arguments are value, low, high: clamp(12, 0, 10) takes min(10, 12) = 10, then
                // max(0, 10) = 10; clamp(-4, 0, 10) gives 0.
                case "clamp": result = DialogueValue.Of(Math.Max(N(1), Math.Min(N(2), N(0)))); return true;

                case "text":   result = DialogueValue.Of(a.Length > 0 ? a[0].AsText : ""); return true;
                case "number": result = DialogueValue.Of(N(0)); return true;
                // Counts the characters of the first argument's text form; 0 when there is no
                // argument.
                case "len":    result = DialogueValue.Of((double)(a.Length > 0 ? a[0].AsText.Length : 0)); return true;
                case "lower":  result = DialogueValue.Of(a.Length > 0 ? a[0].AsText.ToLowerInvariant() : ""); return true;
                case "upper":  result = DialogueValue.Of(a.Length > 0 ? a[0].AsText.ToUpperInvariant() : ""); return true;
            }

            // Reporting false lets Call offer the name to the scope instead.
            result = DialogueValue.Null;
            return false;
        }


        // ---- tree ----

        private abstract class Node
        {
            public abstract DialogueValue Evaluate(IDialogueScope scope);
            /// <summary>
            /// Only Variable adds names; the other nodes forward to their children, and Constant
            /// keeps this empty default.
            /// </summary>
            public virtual void Collect(List<string> names) { }
        }


        private sealed class Constant : Node
        {
            private readonly DialogueValue _value;
            public Constant(DialogueValue value) { _value = value; }
            public override DialogueValue Evaluate(IDialogueScope scope) => _value;
        }


        private sealed class Variable : Node
        {
            private readonly string _name;
            public Variable(string name) { _name = name; }


            /// <summary>
            /// The name still carries its $ or @ prefix, so the scope is asked for "$gold" rather
            /// than "gold".
            /// </summary>
            public override DialogueValue Evaluate(IDialogueScope scope) =>
                scope != null ? scope.Get(_name) : DialogueValue.Null;


            public override void Collect(List<string> names)
            {
                // A linear check keeps duplicates out, so $gold + $gold reports the name once.
                if (!names.Contains(_name)) names.Add(_name);
            }
        }


        private sealed class Unary : Node
        {
            private readonly string _op;
            private readonly Node _operand;
            public Unary(string op, Node operand) { _op = op; _operand = operand; }


            public override DialogueValue Evaluate(IDialogueScope scope)
            {
                var value = _operand.Evaluate(scope);
                // The parser builds this node only with "-" or "!", so any op other than "-" is
                // treated as logical not.
                return _op == "-" ? DialogueValue.Of(-value.AsNumber) : DialogueValue.Of(!value.AsBool);
            }


            public override void Collect(List<string> names) => _operand.Collect(names);
        }


        private sealed class Binary : Node
        {
            private readonly string _op;
            private readonly Node _left, _right;
            public Binary(string op, Node left, Node right) { _op = op; _left = left; _right = right; }


            public override DialogueValue Evaluate(IDialogueScope scope)
            {
                // "and" and "or" stop as soon as they know the answer - "$gold > 5 and chance(0.9)"
                // should not throw a dice when the party is broke.
                if (_op == "and")
                {
                    if (!_left.Evaluate(scope).AsBool) return DialogueValue.Of(false);
                    var right2 = _right.Evaluate(scope);
                    // Both branches reduce the result to a bool, so an and/or never yields one of
                    // its operands' values.
                    return DialogueValue.Of(right2.AsBool);
                }

                if (_op == "or")
                {
                    if (_left.Evaluate(scope).AsBool) return DialogueValue.Of(true);
                    var right2 = _right.Evaluate(scope);
                    return DialogueValue.Of(right2.AsBool);
                }

                var a = _left.Evaluate(scope);
                var b = _right.Evaluate(scope);

                switch (_op)
                {
                    case "+":
                        // If either side is text, both are turned into text and joined; otherwise
                        // both are added as numbers, with null and booleans going through
                        // AsNumber.
                        if (a.Type == DialogueValue.Kind.Text || b.Type == DialogueValue.Kind.Text)
                            return DialogueValue.Of(a.AsText + b.AsText);
                        return DialogueValue.Of(a.AsNumber + b.AsNumber);

                    case "-": return DialogueValue.Of(a.AsNumber - b.AsNumber);
                    case "*": return DialogueValue.Of(a.AsNumber * b.AsNumber);
                    // Dividing by zero yields 0 rather than infinity or NaN: 5 / 0 and 5 % 0 both
                    // give 0.
                    case "/": return DialogueValue.Of(b.AsNumber == 0 ? 0 : a.AsNumber / b.AsNumber);
                    case "%": return DialogueValue.Of(b.AsNumber == 0 ? 0 : a.AsNumber % b.AsNumber);

                    // Equality is whatever DialogueValue.Equals decides, and != is its exact
                    // opposite.
                    case "==": return DialogueValue.Of(a.Equals(b));
                    case "!=": return DialogueValue.Of(!a.Equals(b));
                    case "<":  return DialogueValue.Of(Order(a, b) < 0);
                    case "<=": return DialogueValue.Of(Order(a, b) <= 0);
                    case ">":  return DialogueValue.Of(Order(a, b) > 0);
                    // Only ">=" reaches this branch, since the parser builds no other operator
                    // names for Binary.
                    default:   return DialogueValue.Of(Order(a, b) >= 0);
                }
            }


            private static int Order(DialogueValue a, DialogueValue b)
            {
                // Two texts compare alphabetically ignoring case, so "apple" < "Banana" is true;
                // any other pairing compares AsNumber values.
                if (a.Type == DialogueValue.Kind.Text && b.Type == DialogueValue.Kind.Text)
                    return string.Compare(a.AsText, b.AsText, StringComparison.OrdinalIgnoreCase);
                return a.AsNumber.CompareTo(b.AsNumber);
            }


            public override void Collect(List<string> names)
            {
                _left.Collect(names);
                _right.Collect(names);
            }
        }


        private sealed class Call : Node
        {
            private readonly string _name;
            private readonly Node[] _args;
            public Call(string name, Node[] args) { _name = name; _args = args; }


            public override DialogueValue Evaluate(IDialogueScope scope)
            {
                // Every argument is evaluated first, left to right, before the name is looked up.
                var args = new DialogueValue[_args.Length];
                for (var i = 0; i < _args.Length; i++) args[i] = _args[i].Evaluate(scope);

                // Built-ins are checked first, so a scope cannot replace min, random or another
                // built-in; only unmatched names reach scope.TryCall.
                if (BuiltIn(_name, args, out var result)) return result;
                if (scope != null && scope.TryCall(_name, args, out result)) return result;
                throw new InvalidOperationException($"unknown function {_name}()");
            }


            public override void Collect(List<string> names)
            {
                foreach (var arg in _args) arg.Collect(names);
            }
        }


        // ---- parser ----

        private sealed class Parser
        {
            private readonly string _text;
            /// <summary>
            /// Index of the next unread character; parse methods move it past what they consume,
            /// and a failed Take leaves it after any skipped whitespace.
            /// </summary>
            private int _at;
            public Parser(string text) { _text = text; }


            public Node ParseAll()
            {
                var node = Or();
                Skip();
                // Anything left after a full expression is an error, so "$a $b" fails at the
                // second '$'.
                if (_at < _text.Length) throw Error($"unexpected '{_text[_at]}'");
                return node;
            }


            /// <summary>
            /// Positions are reported 1-based: in "1 +" the missing value is reported at 4.
            /// </summary>
            private FormatException Error(string what) =>
                new FormatException($"{what} at {_at + 1} in \"{_text}\"");


            private void Skip()
            {
                while (_at < _text.Length && char.IsWhiteSpace(_text[_at])) _at++;
            }


            /// <summary>Takes the token if it is there, so that "or" does not match "origin" and "is" not "isn".</summary>
            private bool Take(string token)
            {
                Skip();
                // Matches only if the token's characters appear exactly at the current position; a
                // remainder shorter than the token cannot match.
                if (string.CompareOrdinal(_text, _at, token, 0, token.Length) != 0) return false;

                // Word tokens such as or, and, is and not must not run on into a letter, digit,
                // underscore or dot.
                if (char.IsLetter(token[0]) && _at + token.Length < _text.Length &&
                    IsNamePart(_text[_at + token.Length]))
                    return false;

                _at += token.Length;
                return true;
            }


            private static bool IsNamePart(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '.';


            private Node Or()
            {
                // Each level parses operands with the next tighter level and loops to build a
                // left-leaning tree, so 10 - 3 - 2 becomes (10 - 3) - 2 = 5; "||" and "or" make
                // the same node.
                var left = And();
                while (Take("||") || Take("or")) left = new Binary("or", left, And());
                return left;
            }


            private Node And()
            {
                var left = Equality();
                while (Take("&&") || Take("and")) left = new Binary("and", left, Equality());
                return left;
            }


            private Node Equality()
            {
                var left = Comparison();
                while (true)
                {
                    // "is not" is tried before "is"; otherwise "is" would match first and leave
                    // "not" as a unary operator on the right side.
                    if (Take("==")) left = new Binary("==", left, Comparison());
                    else if (Take("!=") || Take("is not")) left = new Binary("!=", left, Comparison());
                    else if (Take("is")) left = new Binary("==", left, Comparison());
                    else return left;
                }
            }


            private Node Comparison()
            {
                var left = Additive();
                while (true)
                {
                    // Two-character operators come first, because taking "<" from "<=" would leave
                    // "=" for Primary to reject.
                    if (Take("<=")) left = new Binary("<=", left, Additive());
                    else if (Take(">=")) left = new Binary(">=", left, Additive());
                    else if (Take("<")) left = new Binary("<", left, Additive());
                    else if (Take(">")) left = new Binary(">", left, Additive());
                    else return left;
                }
            }


            private Node Additive()
            {
                var left = Multiplicative();
                while (true)
                {
                    if (Take("+")) left = new Binary("+", left, Multiplicative());
                    else if (Take("-")) left = new Binary("-", left, Multiplicative());
                    else return left;
                }
            }


            private Node Multiplicative()
            {
                var left = Unary();
                while (true)
                {
                    if (Take("*")) left = new Binary("*", left, Unary());
                    else if (Take("/")) left = new Binary("/", left, Unary());
                    else if (Take("%")) left = new Binary("%", left, Unary());
                    else return left;
                }
            }


            private Node Unary()
            {
                // Unary operators recurse, so they stack ("not not $x", "--5") and bind tighter
                // than any binary operator: -2 * 3 is (-2) * 3.
                if (Take("!") || Take("not")) return new Unary("!", Unary());
                if (Take("-")) return new Unary("-", Unary());
                return Primary();
            }


            private Node Primary()
            {
                Skip();
                // Reached when an operator or opening bracket has nothing after it, and for empty
                // text.
                if (_at >= _text.Length) throw Error("expected a value");

                var c = _text[_at];

                if (c == '(')
                {
                    _at++;
                    // Brackets restart at the lowest level, which overrides precedence; no node is
                    // made for the brackets themselves.
                    var inside = Or();
                    if (!Take(")")) throw Error("expected ')'");
                    return inside;
                }

                if (c == '"' || c == '\'')
                    return new Constant(DialogueValue.Of(Quoted(c)));

                // A number may start with a dot when a digit follows, so .5 reads as 0.5, while a
                // lone dot ends in the final error.
                if (char.IsDigit(c) || (c == '.' && _at + 1 < _text.Length && char.IsDigit(_text[_at + 1])))
                    return new Constant(DialogueValue.Of(Number()));

                // "$gold" or "@flag" - the prefix stays part of the name
                if (c == '$' || c == '@')
                {
                    _at++;
                    var start = _at;
                    while (_at < _text.Length && IsNamePart(_text[_at])) _at++;
                    if (_at == start) throw Error($"expected a name after '{c}'");
                    // $gold and @gold therefore stay two different names; a name may hold letters,
                    // digits, underscores and dots.
                    return new Variable(c + _text.Substring(start, _at - start));
                }

                if (char.IsLetter(c) || c == '_')
                {
                    // Keywords match case-sensitively, so only lowercase true, false and null are
                    // literals; True must be followed by '(' or it fails.
                    var name = NameToken();
                    switch (name)
                    {
                        case "true":  return new Constant(DialogueValue.Of(true));
                        case "false": return new Constant(DialogueValue.Of(false));
                        case "null":  return new Constant(DialogueValue.Null);
                    }

                    // Take skips whitespace, so "min (1, 2)" is a call as well.
                    if (!Take("("))
                        throw Error($"'{name}' is not a value - variables start with $, flags with @, text goes in quotes");

                    var args = new List<Node>();
                    if (!Take(")"))
                    {
                        // Each argument is a full expression separated by commas; "()" gives a
                        // call with no arguments.
                        do { args.Add(Or()); } while (Take(","));
                        if (!Take(")")) throw Error("expected ')' after the arguments");
                    }
                    return new Call(name, args.ToArray());
                }

                throw Error($"unexpected '{c}'");
            }


            private string NameToken()
            {
                var start = _at;
                while (_at < _text.Length && IsNamePart(_text[_at])) _at++;
                return _text.Substring(start, _at - start);
            }


            private double Number()
            {
                var start = _at;
                while (_at < _text.Length && (char.IsDigit(_text[_at]) || _text[_at] == '.')) _at++;
                // InvariantCulture makes the dot the decimal separator whatever the machine's
                // locale.
                return double.Parse(_text.Substring(start, _at - start),
                    NumberStyles.Float, CultureInfo.InvariantCulture);
            }


            private string Quoted(char quote)
            {
                _at++;
                var text = new System.Text.StringBuilder();

                while (_at < _text.Length && _text[_at] != quote)
                {
                    // A backslash keeps the next character as it is, so \" puts a quote into the
                    // text, while \n becomes a plain n.
                    if (_text[_at] == '\\' && _at + 1 < _text.Length) _at++;
                    text.Append(_text[_at]);
                    _at++;
                }

                // Running out of text before the matching quote is an error; the other kind of
                // quote may appear inside freely, as in "it's".
                if (_at >= _text.Length) throw Error("text is never closed");
                _at++;
                return text.ToString();
            }
        }
    }
}
