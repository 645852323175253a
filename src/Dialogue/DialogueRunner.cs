using System;
using System.Collections.Generic;

namespace Dialogue
{
    /// <summary>
    /// Walks a compiled program.
    ///
    /// It asks its <see cref="IDialogueHost"/> to show a line, where a flag lives and how to call a function.
    /// It stops at a line, a choice, a command or a <c>wait</c>. It goes on only when it is told to:
    /// <see cref="Continue"/>, <see cref="Choose"/>, <see cref="Resume"/> or <see cref="Tick"/>.
    /// </summary>
    public sealed class DialogueRunner : IDialogueScope
    {
        public enum Status
        {
            Idle,
            Running,
            ShowingLine,
            Choosing,
            Waiting,
            InCommand,
            Ended
        }

        public readonly DialogueProgram Program;
        public readonly DialogueMemory Memory;

        readonly IDialogueHost _host;

        /// <summary>Whatever the host wants back with the things it is told - which dialogue this is.</summary>
        public object Tag;

        /// <summary>Which instruction is next.</summary>
        int _pc = -1;

        /// <summary>
        /// Seconds left in the current wait. Tick subtracts from it, and any overshoot below zero
        /// is dropped, not carried into the next wait.
        /// </summary>
        float _waitLeft;

        /// <summary>The options the player is being shown while the runner is waiting on an answer.</summary>
        readonly List<DialogueChoice> _offered = new();

        /// <summary>Problems found while filling in or reading text, reported with the line they came from.</summary>
        readonly List<string> _errors = new();

        /// <summary>
        /// Pass the same memory to several runners to share visit counts, picked choices and
        /// variables between them. Without one, this runner starts with empty memory.
        /// </summary>
        public DialogueRunner(DialogueProgram program, IDialogueHost host, DialogueMemory memory = null)
        {
            Program = program ?? throw new ArgumentNullException(nameof(program));
            _host = host ?? throw new ArgumentNullException(nameof(host));
            Memory = memory ?? new DialogueMemory();
        }

        public Status State { get; private set; } = Status.Idle;

        /// <summary>
        /// Idle and Ended both count as not running, so Stop before Start does nothing.
        /// </summary>
        public bool IsRunning => State != Status.Idle && State != Status.Ended;

        /// <summary>The node the runner is in, or <c>null</c> once it has ended.</summary>
        public string Node => _pc >= 0 && _pc < Program.NodeOf.Count ? Program.NodeOf[_pc] : null;

        public DialogueLine CurrentLine { get; private set; }

        public IReadOnlyList<DialogueChoice> CurrentChoices => _offered;

        /// <summary>Where to begin. Without a node, the program's first node.</summary>
        public void Start(string node = null)
        {
            node ??= Program.FirstNode;
            // An empty script or an unknown node still ends the dialogue and calls OnEnded, so the
            // host hears about it the same way as a normal end.
            if (node == null || !Program.Nodes.TryGetValue(node, out int entry))
            {
                Report(node == null ? "the script is empty" : $"no node called '{node}'", true);
                State = Status.Ended;
                _host.OnEnded(this);
                return;
            }

            _pc = entry;
            // The visit is counted before the first instruction runs, so visited() inside the node
            // already sees this entry.
            Enter(node);
            State = Status.Running;
            Step();
        }

        /// <summary>Move past the line that is on screen.</summary>
        public void Continue()
        {
            if (State != Status.ShowingLine) return;
            CurrentLine = null;
            State = Status.Running;
            Step();
        }

        /// <summary>Take one of the offered options, by its index.</summary>
        public void Choose(int index)
        {
            if (State != Status.Choosing) return;
            // Index is the option's position in the full option list, not in the offered list.
            // With options 0, 1 and 2 and option 1 hidden, the offered indices are 0 and 2, and
            // Choose(1) is reported as an error.
            DialogueChoice chosen = _offered.Find(c => c.Index == index);
            if (chosen == null)
            {
                Report($"no choice {index} on offer", true);
                return;
            }

            // Recorded before jumping, so a once-only option is gone the next time these choices
            // come round. The key is scoped by program name.
            Memory.Picked.Add(Program.Name + "/" + chosen.Option.Id);
            _offered.Clear();
            // Goes straight to the option body without JumpTo, so no node visit is counted here.
            _pc = chosen.Option.Body;
            State = Status.Running;
            Step();
        }

        /// <summary>The command that was sent to the game has finished whatever it was doing.</summary>
        public void Resume()
        {
            if (State != Status.InCommand) return;
            State = Status.Running;
            Step();
        }

        /// <summary>Carry on once a <c>wait</c> has run down.</summary>
        public void Tick(float deltaTime)
        {
            if (State != Status.Waiting) return;
            _waitLeft -= deltaTime;
            if (_waitLeft > 0f) return;
            State = Status.Running;
            Step();
        }

        /// <summary>End the dialogue where it stands, whether it was reading a line, asking a question or waiting.</summary>
        public void Stop()
        {
            if (!IsRunning) return;
            Finish();
        }

        void Finish()
        {
            State = Status.Ended;
            CurrentLine = null;
            _offered.Clear();
            _host.OnEnded(this);
        }

        void Enter(string node)
        {
            string key = Program.Name + "/" + node;
            Memory.Visits.TryGetValue(key, out int before);
            Memory.Visits[key] = before + 1;
            _host.OnNode(this, node);
        }

        /// <summary>
        /// Runs until something asks it to wait - a line, a question, a wait, a command, or the end.
        /// It does not run inside itself.
        /// </summary>
        void Step()
        {
            // Host callbacks may call Continue, Resume or Choose synchronously. The nested call
            // returns at once, and this loop carries on because it sees State back at Running.
            if (_stepping) { return; }
            _stepping = true;
            try
            {
                int steps = 0;
                while (State == Status.Running)
                {
                    // The count starts again at zero on each call. 100,000 instructions in a row
                    // with no line, choice, wait or command ends the dialogue.
                    if (++steps > MaxStepsAtOnce)
                    {
                        Report($"more than {MaxStepsAtOnce} steps without anything said - a loop with no line in it? Stopped in '{Node}'", true);
                        Finish();
                        return;
                    }
                    // Running off either end of the code is a normal end.
                    if (_pc < 0 || _pc >= Program.Code.Count) { Finish(); return; }

                    Execute(Program.Code[_pc]);
                }
            }
            finally { _stepping = false; }

            if (State == Status.Running) { Step(); }
        }

        /// <summary>More than this and it is a loop that says nothing.</summary>
        const int MaxStepsAtOnce = 100_000;

        bool _stepping;

        void Execute(DialogueProgram.Instruction instruction)
        {
            switch (instruction.Op)
            {
                case DialogueProgram.Op.Line:
                    // Tested before advancing, so the condition sees this line's node, and a line
                    // whose condition is false is simply skipped. It is advanced before OnLine, so
                    // a Continue from inside the callback resumes after this line.
                    bool shown = instruction.Condition == null || Test(instruction.Condition, instruction);
                    _pc++;
                    if (!shown)
                    {
                        break;
                    }
                    CurrentLine = MakeLine(instruction);
                    State = Status.ShowingLine;
                    _host.OnLine(this, CurrentLine);
                    break;

                // The counter is not moved here. Offer either stops on the choices or jumps to the
                // instruction after them.
                case DialogueProgram.Op.Choices:
                    Offer(instruction);
                    break;

                case DialogueProgram.Op.Jump:
                    JumpTo(instruction.Target);
                    break;

                // A true condition falls through to the next instruction, and a false one jumps.
                case DialogueProgram.Op.JumpUnless:
                    if (Test(instruction.Condition, instruction))
                    {
                        _pc++;
                    }
                    else
                    {
                        JumpTo(instruction.Target);
                    }
                    break;

                case DialogueProgram.Op.Set:
                    _pc++;
                    Assign(instruction);
                    break;

                case DialogueProgram.Op.Command:
                    _pc++;
                    string raw = Fill(instruction.RawArgs, instruction);
                    DialogueCommand command = new()
                    {
                        Name = instruction.Command,
                        Raw = raw,
                        Args = DialogueCompiler.SplitArgs(raw),
                        SourceLine = instruction.SourceLine,
                    };
                    // Set before the call so a Resume made inside OnCommand finds InCommand. If
                    // the host returns false and has not already moved the state on, the runner
                    // carries straight on. If it returns true, the runner waits for Resume.
                    State = Status.InCommand;
                    if (!_host.OnCommand(this, command) && State == Status.InCommand)
                    {
                        State = Status.Running;
                    }
                    break;

                case DialogueProgram.Op.Wait:
                    _pc++;
                    // A wait of zero or less still stops until the next Tick, which then goes on
                    // at once.
                    _waitLeft = instruction.Seconds;
                    State = Status.Waiting;
                    break;

                // An unknown op ends the dialogue.
                default:
                    Finish();
                    break;
            }
        }

        /// <summary>
        /// A visit is counted only when the target is exactly a node's entry point. A jump into the
        /// middle of a node counts nothing. A target out of range ends the dialogue on the next
        /// step.
        /// </summary>
        void JumpTo(int target)
        {
            _pc = target;
            if (target >= 0 && target < Program.NodeOf.Count)
            {
                string node = Program.NodeOf[target];
                if (node != null && Program.Nodes.TryGetValue(node, out int entry) && entry == target)
                {
                    Enter(node);
                }
            }
        }

        void Offer(DialogueProgram.Instruction instruction)
        {
            _offered.Clear();
            for (int i = 0; i < instruction.Options.Count; i++)
            {
                DialogueProgram.Option option = instruction.Options[i];
                // Worked out for every option, not only once-only ones, so the presenter can show
                // which were taken before.
                bool used = Memory.Picked.Contains(Program.Name + "/" + option.Id);
                if (option.Once && used) { continue; }
                if (option.Condition != null && !Test(option.Condition, instruction)) { continue; }

                List<DialogueTag> tags = new();
                // Values are written in before tags are read, so the escapes Interpolate adds keep
                // a value literal through Parse. Each Flush tags the errors with this
                // instruction's source line.
                string text = DialogueText.Parse(Fill(option.Text, instruction), tags, _errors);
                Flush(instruction);
                _offered.Add(new DialogueChoice
                {
                    Index = i,
                    Text = text,
                    Tags = tags,
                    Once = option.Once,
                    Used = used,
                    Option = option
                });
            }

            if (_offered.Count == 0)
            {
                // nothing left to offer - carry on past the choices
                _pc = instruction.Target;
                return;
            }

            State = Status.Choosing;
            // The host gets a copy, because _offered is cleared when a choice is taken or the
            // dialogue ends.
            _host.OnChoices(this, _offered.ToArray());
        }

        DialogueLine MakeLine(DialogueProgram.Instruction instruction)
        {
            string raw = Fill(instruction.Text, instruction);
            List<DialogueTag> tags = new();
            string text = DialogueText.Parse(raw, tags, _errors);
            Flush(instruction);

            // Raw is the script text before any values were written in.
            return new DialogueLine
            {
                Speaker = instruction.Speaker,
                Text = text,
                Tags = tags,
                Raw = instruction.Text,
                Node = Node,
                SourceLine = instruction.SourceLine
            };
        }

        string Fill(string raw, DialogueProgram.Instruction instruction)
        {
            string text = DialogueText.Interpolate(raw, this, _errors);
            Flush(instruction);
            return text;
        }

        void Assign(DialogueProgram.Instruction instruction)
        {
            DialogueValue value = Evaluate(instruction.Value, instruction);
            DialogueValue current = Get(instruction.Variable);

            // The value is evaluated before the variable is read. An operator not listed here,
            // such as a plain "=", stores the value as it is.
            switch (instruction.Assign)
            {
                case "default":
                    // "default" sets the variable only if it was never set.
                    if (!current.IsNull) { return; }
                    break;
                case "+=":
                    // adding to text joins it, adding to a number adds to it
                    value = current.Type == DialogueValue.Kind.Text || value.Type == DialogueValue.Kind.Text
                        ? DialogueValue.Of(current.AsText + value.AsText)
                        : DialogueValue.Of(current.AsNumber + value.AsNumber);
                    break;
                case "-=": value = DialogueValue.Of(current.AsNumber - value.AsNumber); break;
                case "*=": value = DialogueValue.Of(current.AsNumber * value.AsNumber); break;
                // Dividing by zero stores 0.
                case "/=": value = DialogueValue.Of(value.AsNumber == 0 ? 0 : current.AsNumber / value.AsNumber); break;
            }

            Set(instruction.Variable, value);
        }

        bool Test(DialogueExpression expression, DialogueProgram.Instruction instruction)
            => Evaluate(expression, instruction).AsBool;

        DialogueValue Evaluate(DialogueExpression expression, DialogueProgram.Instruction instruction)
        {
            // A missing expression counts as true.
            if (expression == null) { return DialogueValue.Of(true); }
            try
            {
                return expression.Evaluate(this);
            }
            catch (InvalidOperationException exception)
            {
                Report($"line {instruction.SourceLine}: {exception.Message} in '{expression}'", true);
                // A failed evaluation is Null, and Null tests false, so a line or option with a
                // broken condition is hidden.
                return DialogueValue.Null;
            }
        }

        void Flush(DialogueProgram.Instruction instruction)
        {
            foreach (string error in _errors)
            {
                Report($"line {instruction.SourceLine}: {error}", false);
            }
            // The error buffer is shared by every fill and parse, so it is emptied after each
            // report.
            _errors.Clear();
        }

        void Report(string message, bool error) => _host.Report(this, $"[{Program.Name}] {message}", error);

        // -- state ----------------------------------------------------------

        public DialogueValue Get(string name)
        {
            if (string.IsNullOrEmpty(name)) { return DialogueValue.Null; }
            // A leading '@' means a host flag, looked up without the '@'. An empty name reads as
            // Null, and Set ignores it.
            return name[0] == '@' ? _host.GetFlag(name[1..]) : Memory.Get(name);
        }

        public void Set(string name, DialogueValue value)
        {
            if (string.IsNullOrEmpty(name)) { return; }
            if (name[0] == '@') { _host.SetFlag(name[1..], value); return; }
            Memory.Set(name, value);
        }

        /// <summary>
        /// The script's own functions, answered here, because they are about this script - how many times its nodes
        /// have been entered, and which of its choices were taken. Anything else is the host's.
        /// </summary>
        public bool TryCall(string function, DialogueValue[] args, out DialogueValue result)
        {
            switch (function)
            {
                case "visited":
                case "visits":
                {
                    string node = args.Length > 0 ? args[0].AsText : Node;
                    // a bare name means the node in this script
                    string key = node.IndexOf('/') < 0 ? Program.Name + "/" + node : node;
                    Memory.Visits.TryGetValue(key, out int count);
                    // visited() with no argument asks whether the current node was entered before - otherwise the count
                    result = function == "visited" && args.Length == 0 ? DialogueValue.Of(count > 1) : DialogueValue.Of(count);
                    return true;
                }
                case "picked":
                    // Only choices from this program are checked.
                    result = DialogueValue.Of(args.Length > 0 && Memory.Picked.Contains(Program.Name + "/" + args[0].AsText));
                    return true;
                case "var":
                    result = args.Length > 0 ? Memory.Get(args[0].AsText) : DialogueValue.Null;
                    return true;
                case "flag":
                    result = args.Length > 0 ? _host.GetFlag(args[0].AsText) : DialogueValue.Null;
                    return true;
            }

            return _host.TryCall(this, function, args, out result);
        }
    }
}
