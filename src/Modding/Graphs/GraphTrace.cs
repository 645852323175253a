using System.Collections.Generic;

namespace Modding.Graphs
{
    /// <summary>
    /// A section of the node menu: a family of node variations shown under one title
    /// with a description.
    /// </summary>
    public sealed class NodeFamily
    {
        /// The variation that is the node itself.
        public string Key;
        public string Title;
        /// The <see cref="NodeCategory.Path"/> the family sits under.
        public string Category;
        /// What this is for, in one sentence.
        public string About;
        public NodeVariant[] Variants = System.Array.Empty<NodeVariant>();
        /// Where the family sits among the others.
        public int Order;
    }

    /// One variation of a node within a family.
    public sealed class NodeVariant
    {
        /// The entry it stands for.
        public string Id;
        /// The name the variation is shown under.
        public string Label;
    }

    /// <summary>
    /// Where a thing sits on the node menu.
    /// </summary>
    public sealed class NodeCategory
    {
        public string Path;
        public string Title;
        public string About;
        public int Order;
        public bool Advanced;
    }

    /// <summary>
    /// Works out what kind of value a socket whose kind was not written down takes,
    /// from the kinds of the wires given to it.
    /// </summary>
    public static class Wilds
    {
        /// One kind for all the given wires, or why they can't go together. Two kinds
        /// of number meet as a Float; Text meets an Enum or an Object as that kind.
        public static string Same( List<PinDef> given, out PinKind kind, out string type )
        {
            // given must hold at least one pin; an empty list throws here.
            kind = given[0].Kind;
            type = given[0].Type;
            for( int i = 1; i < given.Count; i++ )
            {
                var p = given[i];
                // Same kind: the type narrows to the more specific one, or to null when neither
                // fits the other.
                if( p.Kind == kind )
                {
                    type = Common( type, p.Type );
                    continue;
                }
                // Two kinds of number meet as a Float
                if( Numeric( kind ) && Numeric( p.Kind ) )
                {
                    // The type worked out so far is left unchanged when two kinds of number meet.
                    kind = PinKind.Float;
                    continue;
                }
                // Text given to an Enum or Object socket keeps that kind and its type.
                if( ( kind == PinKind.Enum || kind == PinKind.Object ) && p.Kind == PinKind.Text )
                    continue;
                // Text first, then an Enum or Object: the later pin's kind and type win.
                if( kind == PinKind.Text && ( p.Kind == PinKind.Object || p.Kind == PinKind.Enum ) )
                {
                    kind = p.Kind;
                    type = p.Type;
                    continue;
                }
                // The message names the first pin and the one that clashed, not the kind worked
                // out so far.
                return GraphFile.Kind( given[0] ) + " and " + GraphFile.Kind( p ) + " can't go together";
            }
            return null;
        }

        /// <summary>
        /// Plus: any Text makes the sum Text; otherwise it is <see cref="Arith"/>.
        /// </summary>
        public static string Sum( List<PinDef> given, out PinKind kind, out string type )
        {
            // Any Text pin wins before the others are checked, so Text with a List also gives
            // Text, with no type.
            type = null;
            foreach( var p in given )
                if( p.Kind == PinKind.Text )
                {
                    kind = PinKind.Text;
                    return null;
                }
            return Arith( given, out kind, out type );
        }

        /// <summary>
        /// Maths over numbers, positions and colours.
        /// </summary>
        public static string Arith( List<PinDef> given, out PinKind kind, out string type )
        {
            return Of( given, out kind, out type, vectors: true, colours: true );
        }

        /// <summary>
        /// <see cref="Arith"/> with one answer changed: <c>Int / Int</c> is a
        /// <see cref="PinKind.Float"/>.
        /// </summary>
        public static string Divide( List<PinDef> given, out PinKind kind, out string type )
        {
            // Only the kind changes. Int with Int becomes Float, while a Vector or Colour answer
            // stays as it is.
            var e = Of( given, out kind, out type, vectors: true, colours: true );
            if( kind == PinKind.Int )
                kind = PinKind.Float;
            return e;
        }

        /// <summary>
        /// A biggest and a smallest. A Colour is left out.
        /// </summary>
        public static string MinMax( List<PinDef> given, out PinKind kind, out string type )
        {
            return Of( given, out kind, out type, vectors: true, colours: false );
        }

        /// <summary>
        /// Numbers and nothing else.
        /// </summary>
        public static string Numbers( List<PinDef> given, out PinKind kind, out string type )
        {
            return Of( given, out kind, out type, vectors: false, colours: false );
        }

        /// <summary>
        /// <see cref="Same"/>, and only for numbers and Text, which have a more and a less.
        /// </summary>
        public static string Ordered( List<PinDef> given, out PinKind kind, out string type )
        {
            var err = Same( given, out kind, out type );
            if( err != null )
                return err;
            // Same has already agreed on one kind, so only that kind is checked.
            if( !Numeric( kind ) && kind != PinKind.Text )
                return GraphFile.Kind( given[0] ) + " has no more or less";
            return null;
        }

        /// A position and a colour never mix.
        private static string Of( List<PinDef> given, out PinKind kind, out string type, bool vectors, bool colours )
        {
            // With no pins, or on an error, the kind is left as Int.
            kind = PinKind.Int;
            type = null;
            bool vector = false, colour = false, float_ = false;
            foreach( var p in given )
                switch( p.Kind )
                {
                    case PinKind.Int: break;
                    case PinKind.Float: float_ = true; break;
                    case PinKind.Vector:
                        if( !vectors )
                            return "no maths with " + GraphFile.Kind( p );
                        vector = true;
                        break;
                    case PinKind.Colour:
                        if( !colours )
                            return "no maths with " + GraphFile.Kind( p );
                        colour = true;
                        break;
                    default: return "no maths with " + GraphFile.Kind( p );
                }
            if( vector && colour )
                return "a position and a colour can't go together";
            // The widest kind wins: Int with Float gives Float, and Float with Vector gives
            // Vector.
            kind = vector ? PinKind.Vector : colour ? PinKind.Colour : float_ ? PinKind.Float : PinKind.Int;
            return null;
        }

        private static bool Numeric( PinKind k ) => k == PinKind.Int || k == PinKind.Float;

        // one match, and the shown one is the more specific of the two
        private static string Common( string a, string b )
        {
            if( a == b )
                return a;
            // A missing type on either side, where the two differ, gives no type at all.
            if( string.IsNullOrEmpty( a ) || string.IsNullOrEmpty( b ) )
                return null;
            if( NodeCatalog.TypeFits( a, b ) )
                return b;
            if( NodeCatalog.TypeFits( b, a ) )
                return a;
            return null;
        }
    }

    public sealed class TraceRun
    {
        public int Id;
        public LiveGraph Graph;
        public string Event;
        public string Error;
        public double Started;
        public int Steps;
        public RunState State;
    }

    /// <summary>
    /// The debugger's ears. Graph code calls this and never asks whether anyone is
    /// listening; with nobody listening, nothing is told.
    /// </summary>
    public static class GraphTrace
    {
        /// <summary>
        /// On follows every add and remove, and losing the last listener releases every paused run.
        /// </summary>
        public static event System.Action<TraceEvent> Heard
        {
            add    { _heard += value; On = _heard != null; }
            remove { _heard -= value; On = _heard != null; if( !On ) Quiet(); }
        }
        static System.Action<TraceEvent> _heard;

        // what the code checks: one field, never the event itself
        internal static bool On;

        static readonly HashSet<string> BreakSet = new HashSet<string>( System.StringComparer.Ordinal );
        static readonly List<Run> PausedList = new List<Run>();
        static readonly Dictionary<int, Run> Active = new Dictionary<int, Run>();
        static readonly Dictionary<int, TraceRun> RunInfo = new Dictionary<int, TraceRun>();
        static readonly Dictionary<LiveGraph, List<TraceRun>> Recent = new Dictionary<LiveGraph, List<TraceRun>>();
        internal static int LastId;

        public const int MostRecent = 20;

        /// <summary>
        /// Both must hold. Without them, Started records nothing and no break stops a run.
        /// </summary>
        public static bool Allowed => Net.Authority.Decides && Net.Authority.HasLocalPlayer;

        public static IReadOnlyList<LiveGraph> Graphs => ModGraphs.Loaded;

        /// The most recent runs of one graph and how each of them ended, newest last.
        public static IReadOnlyList<TraceRun> Runs( LiveGraph g ) =>
            g != null && Recent.TryGetValue( g, out var l ) ? l : System.Array.Empty<TraceRun>();

        public static IReadOnlyList<int> Paused
        {
            get
            {
                // A copy of the ids, so ContinueAll can resume runs, which removes them from
                // PausedList, while it loops.
                var r = new List<int>( PausedList.Count );
                foreach( var run in PausedList )
                    r.Add( run.Id );
                return r;
            }
        }

        // breaks are keyed by the mod and the file or function a node lives in as
        // well as the node's id, because two mods can both use a node called "0".
        public static void Break( string mod, string file, string node, bool on ) => Set( Key( mod, file, null, node ), on );
        public static void BreakIn( string mod, string function, string node, bool on ) => Set( Key( mod, null, function, node ), on );
        public static bool IsBreak( string mod, string file, string node ) => BreakSet.Contains( Key( mod, file, null, node ) );
        public static bool IsBreakIn( string mod, string function, string node ) => BreakSet.Contains( Key( mod, null, function, node ) );
        public static void ClearBreaks() => BreakSet.Clear();

        static void Set( string key, bool on )
        {
            if( on )
                BreakSet.Add( key );
            else
                BreakSet.Remove( key );
        }

        static string Key( string mod, string file, string function, string node )
        {
            // The function form carries "fn:" so a file and a function with the same name never
            // share a key, and a null file becomes "". For example, mod "m", file "a.graph" and
            // node "0" give "m\na.graph\n0".
            return mod + "\n" + ( function == null ? file ?? "" : "fn:" + function ) + "\n" + node;
        }

        /// Resume a turn its breakpoint stopped.
        public static void Continue( int run ) => Go( run, false );
        /// Run one node and stop at the next.
        public static void Step( int run ) => Go( run, true );

        public static void ContinueAll()
        {
            foreach( var run in Paused )
                Continue( run );
        }

        static void Go( int id, bool step )
        {
            // An unknown id, or one already resumed, is ignored.
            var p = PausedList.Find( x => x.Id == id );
            if( p == null )
                return;
            PausedList.Remove( p );
            // Its graph is no longer live, so the run is handed back instead of started.
            if( !p.Graph.Live )
            {
                p.Graph.Give( p );
                return;
            }
            // Without this, the node it paused on would stop it again at once.
            p.SkipBreak = true;
            p.Stepping = step;
            p.Steps = 0;                        // a step is one step, so the budget starts over
            Tell( p, p.At, null, TraceKind.Changed, null, default, null );
            GraphRunner.Start( p );
        }

        /// The variables a turn can reach right now, innermost scope first. Empty once
        /// the turn is not active.
        public static IReadOnlyList<(string Scope, IReadOnlyDictionary<string, Value> Vars)> Locals( int run )
        {
            var all = new List<(string, IReadOnlyDictionary<string, Value>)>();
            if( !Active.TryGetValue( run, out var r ) )
                return all;
            for( var f = r.At; f != null; f = f.Caller )
            {
                var dict = new Dictionary<string, Value>( System.StringComparer.Ordinal );
                var vars = f.Function != null ? f.Function.Function.Body.Vars : r.Graph.Program.Graph.Vars;
                // Save and World variables are left out, and a frame with fewer slots than
                // declared variables shows only the ones it has.
                for( int i = 0; i < vars.Count && f.Vars != null && i < f.Vars.Length; i++ )
                    if( vars[i].Scope != VarScope.Save && vars[i].Scope != VarScope.World )
                    {
                        // the main graph's locals are read from the frame's locals
                        var local = f.Function == null && vars[i].Scope == VarScope.Local;
                        // A local whose slot is missing shows as Value.Nothing.
                        dict[vars[i].Name] = local ? f.Locals != null && i < f.Locals.Length
                            ? f.Locals[i] : Value.Nothing : f.Vars[i];
                    }
                all.Insert( 0, (f.Function?.Function.Name, dict) );
            }
            return all;
        }

        /// A value for a message: what it is and as much as fits, not the JSON,
        /// because the reader here is a person.
        public static string Show( in Value v )
        {
            switch( v.Held )
            {
                case Held.Nothing: return "nothing";
                case Held.Text: return "\"" + v.Text + "\"";
                case Held.Object: return v.IsNothing ? "nothing (gone)" : v.Text;
                case Held.List:
                    var l = v.List;
                    var b = new System.Text.StringBuilder();
                    // The count uses the invariant culture, and at most five items are shown,
                    // nested lists shown the same way. For example, seven items show as "7 items:
                    // a, b, c, d, e, ...".
                    b.Append( l.Count.ToString( System.Globalization.CultureInfo.InvariantCulture ) ).Append( l.Count == 1 ? " item" : " items" );
                    for( int i = 0; i < l.Count && i < 5; i++ )
                        b.Append( i == 0 ? ": " : ", " ).Append( Show( l[i] ) );
                    if( l.Count > 5 )
                        b.Append( ", ..." );
                    return b.ToString();
                default:
                    return v.Text;
            }
        }

        // ---- the runner's side ---------------------------------------------

        internal static void Started( Run r, CNode e )
        {
            // A run started while not allowed is never put in Active, so its Ended call does
            // nothing.
            if( !Allowed )
                return;
            Active[r.Id] = r;
            var t = new TraceRun
            {
                Id = r.Id, Graph = r.Graph, Event = e.Id,
                Started = GraphRunner.Time, State = RunState.Running,
            };
            RunInfo[r.Id] = t;
            if( !Recent.TryGetValue( r.Graph, out var list ) )
                Recent[r.Graph] = list = new List<TraceRun>();
            list.Add( t );
            // At most MostRecent runs are kept per graph. The oldest also leaves RunInfo, so its
            // later state changes are not recorded.
            if( list.Count > MostRecent )
            {
                RunInfo.Remove( list[0].Id );
                list.RemoveAt( 0 );
            }
            Tell( r, r.Top, e, TraceKind.Started, null, default, null );
            Values( r, r.Top, e );
        }

        internal static bool Stops( Run r, Frame f, CNode n )
        {
            // SkipBreak lets exactly one node through after a resume.
            if( r.SkipBreak )
            {
                r.SkipBreak = false;
                return false;
            }
            // When not stepping and no break is set, no key string is built.
            if( !r.Stepping && ( BreakSet.Count == 0 || !BreakSet.Contains( KeyOf( r, f, n ) ) ) )
                return false;
            // only where debugging is allowed does a break or a step stop anything
            if( !Allowed )
                return false;
            // A step stops once; Go sets Stepping again for the next step.
            r.Stepping = false;
            PausedList.Add( r );
            State( r, RunState.Paused );
            Tell( r, f, n, TraceKind.Paused, null, default, null );
            return true;
        }

        internal static void Enter( Run r, Frame f, CNode n ) => Tell( r, f, n, TraceKind.Enter, null, default, null );
        internal static void Exit( Run r, Frame f, CNode n ) { Tell( r, f, n, TraceKind.Exit, null, default, null ); Values( r, f, n ); }
        internal static void Worked( Run r, Frame f, CNode n ) => Values( r, f, n );

        internal static void Waits( Run r, double seconds )
        {
            State( r, RunState.Waiting );
            // Up to two decimals, so 1.5 shows as "1.5 s" and 2 as "2 s".
            Tell( r, r.At, null, TraceKind.Waits, null, default, seconds.ToString( "0.##", System.Globalization.CultureInfo.InvariantCulture ) + " s" );
        }

        internal static void Resumed( Run r ) { State( r, RunState.Running ); Tell( r, r.At, null, TraceKind.Changed, null, default, null ); }

        internal static void Failed( Run r, Frame f, CNode n, string text )
        {
            if( RunInfo.TryGetValue( r.Id, out var t ) ) { t.State = RunState.Failed; t.Error = text; }
            Tell( r, f, n, TraceKind.Failed, null, default, text );
        }

        internal static void Wrote( Run r, Frame f, CNode n, string text ) => Tell( r, f, n, TraceKind.Wrote, null, default, text );

        internal static void Ended( Run r )
        {
            // Only runs Started recorded are ended here. A run already Failed keeps that state.
            if( !Active.Remove( r.Id ) )
                return;
            if( RunInfo.TryGetValue( r.Id, out var t ) ) { t.Steps = r.Steps; if( t.State != RunState.Failed ) t.State = RunState.Done; }
            Tell( r, r.Top, null, TraceKind.Ended, null, default, null );
        }

        static void State( Run r, RunState state )
        {
            if( RunInfo.TryGetValue( r.Id, out var t ) )
            {
                t.State = state;
                t.Steps = r.Steps;
            }
        }

        /// The node's output value pins, in the order they are declared.
        static void Values( Run r, Frame f, CNode n )
        {
            if( n.Out == null || n.Out.Length == 0 )
                return;
            // v counts only non-exec outputs, which is how n.Out is indexed; pins past its end are
            // skipped.
            int v = 0;
            foreach( var pin in n.Def.Pins )
                if( pin.Out && !pin.IsExec )
                {
                    if( v < n.Out.Length )
                        Tell( r, f, n, TraceKind.Value, pin.Name, f.Slots[n.Out[v]], null );
                    v++;
                }
        }

        static void Tell( Run r, Frame f, CNode n, TraceKind kind, string pin, in Value value, string text )
        {
            // The delegate is read once into a local, so a listener removed meanwhile can't leave
            // a null to invoke.
            var e = _heard;
            if( e == null || !Allowed )
                return;
            var fn = f != null ? f.Function : null;
            var ev = new TraceEvent
            {
                Run = r.Id,
                Graph = r.Graph,
                Kind = kind,
                Pin = pin,
                Value = value,
                Text = text,
                Time = GraphRunner.Time,
                Steps = r.Steps,
                Mod = fn != null ? fn.Mod : r.Graph.Mod?.Id,
                File = fn != null ? null : r.Graph.File,
                Function = fn != null ? fn.Function.Name : null,
                Node = n != null ? NodeId( fn, n ) : null,
            };
            // A listener that throws is only warned about, so it cannot break the run it is
            // watching.
            try { e.Invoke( ev ); }
            catch( System.Exception ex ) { GraphRunner.Warn?.Invoke( "[Graphs] a debugger failed on what it heard: " + ex.Message ); }
        }

        /// A registered function's nodes are lowered under prefixed ids (so two
        /// functions can each have a node with the same id); the graph's own list
        /// holds the id as it was drawn, which is the one a breakpoint means.
        static string NodeId( FunctionProgram fn, CNode n )
        {
            if( fn == null )
                return n.Id;
            var p = fn.Function.Name + "/";
            // For example, function "Heal" with node "Heal/3" gives "3"; an id without the prefix
            // is returned as it is.
            return n.Id.StartsWith( p, System.StringComparison.Ordinal ) ? n.Id.Substring( p.Length ) : n.Id;
        }

        static string KeyOf( Run r, Frame f, CNode n )
        {
            var fn = f.Function;
            return fn == null
                ? Key( r.Graph.Mod?.Id, r.Graph.File, null, n.Id )
                : Key( fn.Mod, null, fn.Function.Name, NodeId( fn, n ) );
        }

        /// With nobody listening, every paused run goes on and the history is dropped.
        static void Quiet()
        {
            // The list is copied and cleared before anything restarts, so the loop never walks the
            // list being emptied.
            var waiting = new List<Run>( PausedList );
            PausedList.Clear();
            foreach( var p in waiting )
            {
                p.SkipBreak = true;
                p.Stepping = false;
                if( p.Graph.Live )
                    GraphRunner.Start( p );
                else
                    p.Graph.Give( p );
            }
            Active.Clear();
            RunInfo.Clear();
            Recent.Clear();
        }

        /// <summary>
        /// Unlike Quiet, paused runs are dropped, not restarted or handed back. Breakpoints and
        /// LastId are kept.
        /// </summary>
        public static void Forget()
        {
            PausedList.Clear();
            Active.Clear();
            RunInfo.Clear();
            Recent.Clear();
        }
    }
}
