/*
 * Compiles dialogue authoring text into a DialogueProgram. Read normalises line endings, drops
 * blanks and comments, joins ">>>" continuations and measures indentation. A Compilation then
 * walks those lines once, emitting instructions into Program.Code through Emit. Block is the
 * recursive reader: it hands each line to Choices, Jump, Command or TextLine, and Choices calls
 * Block again for each option's indented body, so nesting follows indentation. Jumps to node names
 * keep the name until Resolve maps it after everything is read, while if-chains and choice exits
 * keep instruction indices and patch their Target once the end is known. Problems never stop the
 * compile; they are added to Program.Errors or Program.Warnings with the source line number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Dialogue
{
    /// <summary>
    /// Turns the authoring text into a DialogueProgram in one pass, in order. A jump's
    /// target may be written before the node it names, so jumps keep the name for now
    /// and are looked up once everything has been read.
    ///
    /// Indentation finds the end of a choice's body: everything indented under the
    /// choice belongs to it. <<if>> blocks run until <<endif>>; one left open is closed
    /// where its block ends, and reported.
    ///
    /// THE GRAMMAR:
    ///
    ///     === node ===                       starts a node
    ///
    ///     Name: "text"                       a line with a speaker
    ///     - "text"                           no speaker given -> whoever spoke last
    ///     "text"                             narration, no speaker
    ///     >>> more                           continues the line above
    ///     -> node                            jump; "-> END" ends the dialogue
    ///     ... [if condition]                 a line or choice shown only when it holds
    ///
    ///     * "text" -> node                   a choice offered once
    ///     + "text"                           a choice offered again; its body is indented under it
    ///
    ///     <<if x>> <<elseif y>> <<else>> <<endif>>
    ///     <<set $name = value>>  (also +=  -=  *=  /=  to)   <<declare $name = value>>
    ///     <<wait seconds>>   <<stop>> / <<exit>> / <<end>>   <<jump node>> / <<goto node>>
    ///     <<command arg "quoted arg" ...>>   anything else is handed to the game as a command
    ///
    /// Lines starting with # or // are comments.
    /// </summary>
    public static class DialogueCompiler
    {
        // -- patterns -------------------------------------------------------------

        private static readonly Regex NodeHeader = new Regex(@"^={2,}\s*([^=\s][^=]*?)\s*=*\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Matches "[if ...]" only at the very end of the text, case-insensitively; the lazy group
        /// still runs to the last "]", so "Hi [if $a[0] &gt; 1]" gives the condition "$a[0] &gt;
        /// 1".
        /// </summary>
        private static readonly Regex Condition = new Regex(@"\[\s*if\s+(.+?)\]\s*$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// The target must be the last thing on the line and cannot contain whitespace or brackets,
        /// so in a choice the arrow must follow any condition: `"Go" [if $a] -&gt; shop` finds
        /// both, but in `"Go" -&gt; shop [if $a]` this fails and the arrow is left in the text,
        /// only warned about as trailing text.
        /// </summary>
        private static readonly Regex Arrow = new Regex(@"->\s*([^\s\[\]]+)\s*$", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is a variable starting with $ or @ then word characters or dots, group 2 the
        /// operator ("to" only as a whole word), group 3 the value; "$gold += 5" gives "$gold",
        /// "+=", "5".
        /// </summary>
        private static readonly Regex SetForm = new Regex(@"^([$@][\w.]+)\s*(\+=|-=|\*=|/=|=|to\b)\s*(.+)$", RegexOptions.Compiled);

        // -- entry point ----------------------------------------------------------

        public static DialogueProgram Compile(string source, string name = "dialogue")
        {
            var compilation = new Compilation(name);
            // A null source is read as empty text, which yields a program with no nodes and no
            // code, because Run only emits its closing End once a node has been started.
            compilation.Run(Read(source ?? "", compilation.Program));
            // Problems are recorded on the returned program rather than thrown, so it comes back
            // even when Errors is not empty.
            return compilation.Program;
        }

        /// <summary>Lines, with comments and blanks gone. A ">>>" line is added to the
        /// line above it before anything else gets a look at it.</summary>
        private static List<SourceLine> Read(string source, DialogueProgram program)
        {
            var lines = new List<SourceLine>();
            // "\r\n" is replaced before lone '\r', so a Windows line break counts as one line, not
            // two, and the reported line numbers stay right.
            var raw = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            // Number is at + 1, so messages use the author's line numbers, which count the blank
            // and comment lines skipped here.
            for (int at = 0; at < raw.Length; at++)
            {
                string line = raw[at];
                // All matching uses the trimmed text; the untrimmed line is used only to measure
                // indentation and to slice a ">>>" continuation.
                string text = line.Trim();
                if (text.Length == 0 || text.StartsWith("#", StringComparison.Ordinal) || text.StartsWith("//", StringComparison.Ordinal)) continue;

                if (text.StartsWith(">>>", StringComparison.Ordinal))
                {
                    if (lines.Count == 0) program.Warnings.Add($"line {at + 1}: '>>>' with nothing above it to carry on");
                    else
                    {
                        var above = lines[lines.Count - 1];
                        // Only what follows ">>>" is appended, with trailing space removed and
                        // leading space kept: `Ann: "Hello` then `>>> there"` gives `Ann: "Hello
                        // there"`. It joins whatever kind of line is above, and the joined line
                        // keeps the first line's number.
                        above.Text += line.Substring(line.IndexOf(">>>", StringComparison.Ordinal) + 3).TrimEnd();
                        // SourceLine is a struct, so the changed copy must be written back or the
                        // appended text would be lost.
                        lines[lines.Count - 1] = above;
                    }
                    continue;
                }

                // A space counts 1 and a tab 4, so a tab and four spaces sit at the same depth;
                // later code compares these counts exactly.
                int indent = 0;
                foreach (char c in line)
                {
                    if (c == ' ') indent++;
                    else if (c == '\t') indent += 4;
                    else break;
                }
                lines.Add(new SourceLine { Number = at + 1, Indent = indent, Text = text });
            }
            return lines;
        }

        /// <summary>Splits a command's arguments on whitespace; "quoted text" stays one argument.</summary>
        public static string[] SplitArgs(string text)
        {
            var args = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            // any records that the current argument has started, so empty quotes still give an
            // argument: `a "" b` yields "a", "", "b".
            bool any = false;
            foreach (char c in text ?? "")
            {
                // Quote marks only toggle the mode and are never copied; an unclosed quote runs to
                // the end, so `say "hello world` yields "say", "hello world".
                if (c == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    // A run of whitespace outside quotes yields no empty arguments, since any is
                    // false after the first separator.
                    if (any) args.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(c);
                    any = true;
                }
            }
            if (any) args.Add(current.ToString());
            return args.ToArray();
        }

        /// <summary>
        /// Keeps quoted source in messages short: more than 40 characters become the first 40 plus
        /// "...".
        /// </summary>
        private static string Clip(string text) => text.Length <= 40 ? text : text.Substring(0, 40) + "...";

        // -- blocks and their indentation -----------------------------------------

        private struct SourceLine { public int Number; public int Indent; public string Text; }

        /// <summary>
        /// One open &lt;&lt;if&gt;&gt; chain; Line is where its &lt;&lt;if&gt;&gt; was, used for
        /// the never-closed error.
        /// </summary>
        private sealed class IfFrame
        {
            public int Line;
            /// <summary>
            /// Set to -1 once &lt;&lt;else&gt;&gt; is read, which is how a later
            /// &lt;&lt;elseif&gt;&gt; or second &lt;&lt;else&gt;&gt; is caught.
            /// </summary>
            public int Pending = -1;            // the JumpUnless awaiting its chain's end
            /// <summary>
            /// Indices of the Jumps emitted at the end of each branch before an
            /// &lt;&lt;elseif&gt;&gt; or &lt;&lt;else&gt;&gt;; CloseIf points all of them past the
            /// chain.
            /// </summary>
            public readonly List<int> ToEnd = new List<int>();
        }

        // -- the compile itself ---------------------------------------------------

        private sealed class Compilation
        {
            public readonly DialogueProgram Program;
            private List<SourceLine> _lines;
            /// <summary>
            /// Index of the next unread line, advanced by Block and Choices as they consume lines
            /// recursively.
            /// </summary>
            private int _at;

            private string _node;
            /// <summary>
            /// Reset by StartNode, so "-" never carries a speaker from one node into another.
            /// </summary>
            private string _lastSpeaker;
            /// <summary>
            /// Choice ids handed out so far, across every node of this compile, so ReadOption can
            /// keep each id unique.
            /// </summary>
            private readonly HashSet<string> _optionIds = new HashSet<string>();

            public Compilation(string name) { Program = new DialogueProgram { Name = name }; }

            private List<DialogueProgram.Instruction> Code => Program.Code;
            private void Error(int line, string what) => Program.Errors.Add($"line {line}: {what}");
            private void Warn(int line, string what) => Program.Warnings.Add($"line {line}: {what}");

            /// <summary>
            /// Every instruction goes through here so NodeOf stays index-aligned with Code; the
            /// returned index is what the if and choice code keep to patch Target later.
            /// </summary>
            private int Emit(DialogueProgram.Instruction instruction, int line)
            {
                instruction.SourceLine = line;
                Code.Add(instruction);
                Program.NodeOf.Add(_node);
                return Code.Count - 1;
            }

            // -- top level ---------------------------------------------------

            public void Run(List<SourceLine> lines)
            {
                _lines = lines;
                _at = 0;
                // Each pass either takes a node header or hands the rest of the node to Block,
                // which returns only at the next header or the end of input.
                while (_at < _lines.Count)
                {
                    // Two or more '=' then the name, trailing '=' optional: "=== shop ===" and "==
                    // shop" both name "shop".
                    var heading = NodeHeader.Match(_lines[_at].Text);
                    if (heading.Success)
                    {
                        StartNode(heading.Groups[1].Value.Trim(), _lines[_at].Number);
                        _at++;
                        continue;
                    }

                    // Lines before any header go into an implicit node "start", which then also
                    // becomes FirstNode.
                    if (_node == null) StartNode("start", _lines[_at].Number);
                    Block(-1, top: true);
                }

                // The last node gets its End here, numbered with the last line or 0; earlier nodes
                // get theirs from StartNode.
                if (_node != null)
                    Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.End }, _lines.Count > 0 ? _lines[_lines.Count - 1].Number : 0);
                // Resolve runs last, when every node name and position is known.
                Resolve();
            }

            private void StartNode(string name, int line)
            {
                // Ends the previous node so its code never falls through into this node's first
                // instruction.
                if (_node != null) Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.End }, line);

                // A duplicate is reported, but the assignment below still replaces the position,
                // so jumps resolve to the later definition.
                if (Program.Nodes.ContainsKey(name))
                    Error(line, $"node '{name}' is already defined");

                _node = name;
                _lastSpeaker = null;

                // A node maps to the index its first instruction will get.
                Program.Nodes[name] = Code.Count;
                if (Program.FirstNode == null) Program.FirstNode = name;
            }

            // -- resolution: names become positions once everything is read ----

            private void Resolve()
            {
                foreach (var instruction in Code)
                {
                    // A Jump with no name is an internal one (a choice exit or if-chain branch)
                    // whose Target was already set by index; "-> END" was emitted as End and never
                    // reaches here.
                    if (instruction.Op != DialogueProgram.Op.Jump || instruction.TargetName == null) continue;
                    if (Program.Nodes.TryGetValue(instruction.TargetName, out int at)) instruction.Target = at;
                    else
                    {
                        // The jump is turned into End in place, so the program still runs and no
                        // other index or patched Target shifts.
                        Error(instruction.SourceLine, $"no node called '{instruction.TargetName}' - it ends there instead");
                        instruction.Op = DialogueProgram.Op.End;
                    }
                }
            }

            /// <summary>Reads lines that belong to what is above them - those indented
            /// past parentIndent, or everything up to the next node when at the top.</summary>
            private void Block(int parentIndent, bool top)
            {
                // The if stack is local to this Block, so an <<if>> cannot stay open past a node
                // header or out of a choice body, and an <<endif>> inside a body cannot close an
                // <<if>> opened outside it.
                var ifs = new Stack<IfFrame>();

                while (_at < _lines.Count)
                {
                    var line = _lines[_at];
                    // A header ends every Block, even one reading a choice body, so all nested
                    // reads unwind back to Run.
                    if (NodeHeader.IsMatch(line.Text)) break;
                    // In a choice body a line at or left of the choice's own indentation ends the
                    // body; at top level indentation is ignored.
                    if (!top && line.Indent <= parentIndent) break;

                    string text = line.Text;
                    // _at is not advanced here because Choices reads the choice lines itself and
                    // stops on the first line after the whole group.
                    if (IsChoice(text)) { Choices(line.Indent); continue; }

                    _at++;
                    if (text.StartsWith("->", StringComparison.Ordinal))
                    {
                        Jump(text.Substring(2).Trim(), line.Number);
                        continue;
                    }
                    if (text.StartsWith("<<", StringComparison.Ordinal))
                    {
                        Command(text, line.Number, ifs);
                        continue;
                    }
                    TextLine(text, line.Number);
                }

                // an if left open is closed where the block ends
                while (ifs.Count > 0)
                {
                    // Frames pop innermost first, each getting its own error and being closed at
                    // the current end of Code.
                    var frame = ifs.Pop();
                    Error(frame.Line, "<<if>> never closed with <<endif>> - closed where the block ends");
                    CloseIf(frame);
                }
            }

            private static bool IsChoice(string text)
            {
                // The marker must be followed by a space, tab or quote, so "*sigh*" or "+5" is not
                // taken as a choice.
                if (text.Length <= 1 || (text[0] != '*' && text[0] != '+')) return false;
                char next = text[1];
                return next == ' ' || next == '"' || next == '\t';
            }

            private void Jump(string target, int line)
            {
                if (target.Length == 0) { Error(line, "'->' with nowhere to go"); return; }
                // "END" in any letter case ends the dialogue; any other name, even a misspelt one,
                // becomes a jump that Resolve checks.
                if (string.Equals(target, "END", StringComparison.OrdinalIgnoreCase))
                {
                    Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.End }, line);
                    return;
                }
                Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.Jump, TargetName = target }, line);
            }

            private void TextLine(string text, int line)
            {
                string speaker;

                // Read drops blank lines, so text always has a first character here.
                if (text[0] == '-')
                {
                    // no speaker here - "- ..." keeps whoever spoke last
                    speaker = _lastSpeaker;
                    text = text.Substring(1).TrimStart();
                    // The line is still emitted, with a null speaker, so it plays as narration.
                    if (speaker == null) Warn(line, "'-' but nobody has spoken yet in this node");
                }
                else if (text[0] == '"')
                {
                    // a line with no speaker is narration
                    speaker = null;
                }
                else
                {
                    int colon = text.IndexOf(':');
                    int quote = text.IndexOf('"');

                    // The colon must follow at least one character and precede any quote: `Ann:
                    // "Hi: there"` splits at the first colon, but `Note "a: b"` fails because the
                    // quote comes first.
                    if (colon <= 0 || (quote >= 0 && quote < colon))
                    {
                        Error(line, $"can't read '{Clip(text)}' - expected Name: \"text\", -\"text\", \"text\", a choice, -> or <<command>>");
                        return;
                    }

                    speaker = text.Substring(0, colon).Trim();
                    // Text after the colon needn't be quoted: `Ann: Hello` gives speaker "Ann" and
                    // body "Hello".
                    text = text.Substring(colon + 1).TrimStart();
                }

                // The condition is cut off before the quotes are read: `Ann: "Hi" [if $met]` gives
                // condition $met and body Hi.
                var condition = TakeCondition(ref text, line);

                string after;
                string body = text.StartsWith("\"", StringComparison.Ordinal) ? Quoted(text, line, out after) : text.Trim();

                // Narration sets this to null too, so a "-" line right after narration warns.
                _lastSpeaker = speaker;
                Emit(new DialogueProgram.Instruction
                {
                    Op = DialogueProgram.Op.Line,
                    Speaker = speaker,
                    Text = body,
                    Condition = condition,
                }, line);
            }

            /// <summary>The text between its quotes, and whatever follows the closing quote.</summary>
            private string Quoted(string text, int line, out string after)
            {
                var body = new StringBuilder();
                // Starts at 1 to skip the opening quote, which the caller has checked.
                int at = 1;
                while (at < text.Length)
                {
                    char c = text[at];
                    // A backslash and the next character are both kept, so \" does not close the
                    // text and the escape reaches the body as written.
                    if (c == '\\' && at + 1 < text.Length) { body.Append(c).Append(text[at + 1]); at++; }
                    else if (c == '/' && at + 2 < text.Length && text[at + 1] == '/') { body.Append(text, at, 3); at += 2; }
                    else { if (c == '"') break; body.Append(c); }
                    at++;
                }

                // Running off the end means no closing quote; everything after the opening quote
                // becomes the body.
                if (at >= text.Length) { Warn(line, "the text's closing quote is missing"); after = ""; }
                else
                {
                    after = text.Substring(at + 1).Trim();
                    if (after.Length > 0) Warn(line, $"'{Clip(after)}' after the closing quote is ignored");
                }
                return body.ToString();
            }

            private DialogueExpression TakeCondition(ref string text, int line)
            {
                var match = Condition.Match(text);
                if (!match.Success) return null;
                // The text is cut back to just before "[if", so the condition never shows in the
                // displayed text.
                text = text.Substring(0, match.Index).TrimEnd();
                return Expression(match.Groups[1].Value, line);
            }

            private DialogueExpression Expression(string source, int line)
            {
                if (DialogueExpression.TryParse(source, out var expression, out string problem)) return expression;
                Error(line, problem);
                // After recording the problem, an expression parsed from "false" stands in, so the
                // instruction always has a condition.
                return DialogueExpression.Parse("false");
            }

            // -- choices ------------------------------------------------------

            private void Choices(int indent)
            {
                // Emitted before any option is read; Options fills in as lines are read and Target
                // is set once the group ends.
                var choices = new DialogueProgram.Instruction { Op = DialogueProgram.Op.Choices, Options = new List<DialogueProgram.Option>() };
                Emit(choices, _lines[_at].Number);

                // branches without their own target continue after the last choice,
                // which is only known once all of them have been read
                var exits = new List<int>();

                // Only choices at exactly this indentation join the group; a deeper one is taken
                // by the previous option's body Block, and a shallower one ends the group.
                while (_at < _lines.Count && _lines[_at].Indent == indent && IsChoice(_lines[_at].Text))
                {
                    var offered = _lines[_at];
                    _at++;

                    var option = ReadOption(offered, out string target);
                    // Body is the index of the first instruction the option's Block will emit.
                    option.Body = Code.Count;
                    choices.Options.Add(option);

                    Block(indent, top: false);

                    // A named target jumps there after the body; otherwise a nameless Jump is
                    // emitted and patched below.
                    if (target != null) Jump(target, offered.Number);
                    else exits.Add(Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.Jump }, offered.Number));
                }

                foreach (int at in exits) Code[at].Target = Code.Count;
                choices.Target = Code.Count;
            }

            /// <summary>"* "text" [if cond] -> target" or "+ text" -
            /// * takes the option away after it has been chosen once, + asks again.</summary>
            private DialogueProgram.Option ReadOption(SourceLine line, out string target)
            {
                string rest = line.Text.Substring(1).Trim();
                bool once = line.Text[0] == '*';
                target = null;

                var arrow = Arrow.Match(rest);
                // The arrow is stripped first, then the condition, so text, condition and arrow
                // must come in that order.
                if (arrow.Success) { target = arrow.Groups[1].Value; rest = rest.Substring(0, arrow.Index).TrimEnd(); }

                var condition = TakeCondition(ref rest, line.Number);

                // Unquoted choice text is kept whole; with quotes, anything after the closing
                // quote is only warned about.
                string shown = rest.StartsWith("\"", StringComparison.Ordinal) ? Quoted(rest, line.Number, out _) : rest;
                if (shown.Length == 0) Warn(line.Number, "a choice with no text");

                // Ids are unique across the whole program: three "Leave" choices in node shop get
                // "shop/Leave", "shop/Leave#2" and "shop/Leave#3".
                string id = _node + "/" + shown;
                int count = 2;
                while (!_optionIds.Add(id)) id = $"{_node}/{shown}#{count++}";

                return new DialogueProgram.Option { Text = shown, Condition = condition, Once = once, Id = id };
            }

            // -- commands -----------------------------------------------------

            private void Command(string text, int line, Stack<IfFrame> ifs)
            {
                // The last ">>" is used, so ">>" inside the arguments does not end the command
                // early.
                int close = text.LastIndexOf(">>", StringComparison.Ordinal);
                if (close < 2) { Error(line, "'<<' never closed with '>>'"); return; }
                if (close + 2 < text.Length) Warn(line, $"'{Clip(text.Substring(close + 2))}' after '>>' is ignored");

                string body = text.Substring(2, close - 2).Trim();
                int space = body.IndexOfAny(new[] { ' ', '\t' });
                // Names are matched in any letter case, and game commands are emitted lowercased:
                // <<addWait 0.5>> arrives as "addwait".
                string name = (space < 0 ? body : body.Substring(0, space)).ToLowerInvariant();
                string rest = space < 0 ? "" : body.Substring(space + 1).Trim();

                // "<<else if x>>" means what "<<elseif x>>" means
                if (name == "else" && rest.StartsWith("if ", StringComparison.OrdinalIgnoreCase))
                {
                    name = "elseif";
                    rest = rest.Substring(3).Trim();
                }

                switch (name)
                {
                    case "if":
                    {
                        var frame = new IfFrame { Line = line };
                        // The JumpUnless skips this branch when the condition fails; its Target is
                        // patched by the next <<elseif>>, <<else>> or the close.
                        frame.Pending = Emit(new DialogueProgram.Instruction
                        {
                            Op = DialogueProgram.Op.JumpUnless,
                            Condition = Expression(rest, line),
                        }, line);
                        ifs.Push(frame);
                        return;
                    }

                    case "elseif":
                    {
                        if (ifs.Count == 0 || ifs.Peek().Pending < 0)
                        {
                            Error(line, ifs.Count == 0 ? "<<elseif>> without <<if>>" : "<<elseif>> after <<else>>");
                            return;
                        }
                        var frame = ifs.Peek();
                        // Chain `<<if a>> X <<elseif b>> Y <<endif>>`: JumpUnless a 0, X 1, Jump 2
                        // into ToEnd, 0's Target becomes 3, JumpUnless b 3, Y 4; closing sets 3
                        // and 2 to 5.
                        frame.ToEnd.Add(Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.Jump }, line));
                        Code[frame.Pending].Target = Code.Count;
                        frame.Pending = Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.JumpUnless, Condition = Expression(rest, line) }, line);
                        return;
                    }

                    case "else":
                    {
                        if (ifs.Count == 0 || ifs.Peek().Pending < 0)
                        {
                            Error(line, ifs.Count == 0 ? "<<else>> without <<if>>" : "a second <<else>>");
                            return;
                        }
                        var frame = ifs.Peek();
                        frame.ToEnd.Add(Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.Jump }, line));
                        Code[frame.Pending].Target = Code.Count;
                        // No condition is left to fail, so CloseIf has no JumpUnless to patch, and
                        // further <<elseif>> or <<else>> are refused.
                        frame.Pending = -1;
                        return;
                    }

                    case "endif":
                    {
                        if (ifs.Count == 0) { Error(line, "<<endif>> without <<if>>"); return; }
                        CloseIf(ifs.Pop());
                        return;
                    }

                    case "set":
                    case "declare":
                        // <<declare>> accepts only = and emits Assign "default", keeping it apart
                        // from an ordinary set.
                        Set(rest, line, declare: name == "declare");
                        return;

                    case "wait":
                    {
                        // The invariant culture makes "0.5" read the same on every machine;
                        // negative values are refused.
                        if (!float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
                        { Error(line, $"<<wait {rest}>> needs a number of seconds"); return; }
                        Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.Wait, Seconds = seconds }, line);
                        return;
                    }

                    case "stop":
                    case "exit":
                    case "end":
                        Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.End }, line);
                        return;

                    case "jump":
                    case "goto":
                        Jump(rest, line);
                        return;

                    default:
                        if (name.Length == 0) { Error(line, "empty << >>"); return; }
                        // anything else is a command for the game, e.g. <<addWait 0.5>>
                        Emit(new DialogueProgram.Instruction { Op = DialogueProgram.Op.Command, Command = name, RawArgs = rest, Args = SplitArgs(rest) }, line);
                        return;
                }
            }

            private void CloseIf(IfFrame frame)
            {
                // A chain without <<else>> still has its last JumpUnless pending, and a failing
                // condition goes past the chain to the current end.
                if (frame.Pending >= 0) Code[frame.Pending].Target = Code.Count;
                foreach (int at in frame.ToEnd) Code[at].Target = Code.Count;
            }

            // -- variables ---------------------------------------------------

            private void Set(string text, int line, bool declare)
            {
                var match = SetForm.Match(text);
                if (!match.Success) { Error(line, $"can't read <<set {text}>> - expected <<set $name = value>>"); return; }

                // "to" is stored as "=", so "$a to 3" and "$a = 3" compile the same.
                string assign = match.Groups[2].Value == "to" ? "=" : match.Groups[2].Value;

                if (declare && assign != "=") { Error(line, "<<declare>> only takes ="); return; }

                Emit(new DialogueProgram.Instruction
                {
                    Op = DialogueProgram.Op.Set,
                    Variable = match.Groups[1].Value,
                    Assign = declare ? "default" : assign,
                    Value = Expression(match.Groups[3].Value, line),
                }, line);
            }
        }
    }
}
