using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using UnityEngine;

namespace Modding.Graphs
{
    /// <summary>
    /// The bridge to the game's own nodes: what the generator wrote at build time, made at start by
    /// reflection over the game's code. A type a graph may reach (NodeRules, or marked ModNode) is named
    /// for graphs; its public properties and fields become "get/Type.Member" nodes, its public methods
    /// "call/Type.Method", its setters "call/Type.set_Member" and its static events "event/Type.Event",
    /// filed under the game-code category by where they are in the game. NoModNode keeps a part out.
    /// </summary>
    public static class GameBindings
    {
        /// <summary>How many kits the game's types are dealt into, in their sorted order.</summary>
        private const int Slices = 32;

        private const BindingFlags Declared = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private const BindingFlags Unwrapped = BindingFlags.DoNotWrapExceptions;

        /// <summary>The shared helpers closed over one type: GraphEnum's Read and Write, Objects.As.</summary>
        private static readonly Dictionary<(string, Type), MethodInfo> Closed = new Dictionary<(string, Type), MethodInfo>();

        /// <summary>The game's public types, by their dotted names; made once.</summary>
        private static List<Type> _types;

        /// <summary>The types graphs may name: every type they may reach. Types only seen on a pin are named as the pin is made.</summary>
        public static void Types(NodeKit kit)
        {
            foreach (Type t in Scanned())
                if (Reach(t)) GraphTypes.Add(NodeRules.Dotted(t), t);
        }

        /// <summary>The static events of the types graphs may reach, as event nodes.</summary>
        public static void Events0(NodeKit kit)
        {
            foreach (Type t in Scanned())
                foreach (EventInfo e in Sorted(t.IsEnum ? new EventInfo[0] : t.GetEvents(Declared)))
                    Safe(t, e, () => Hear(kit, t, e));
        }

        public static void Nodes0(NodeKit kit) => Slice(kit, 0);
        public static void Nodes1(NodeKit kit) => Slice(kit, 1);
        public static void Nodes2(NodeKit kit) => Slice(kit, 2);
        public static void Nodes3(NodeKit kit) => Slice(kit, 3);
        public static void Nodes4(NodeKit kit) => Slice(kit, 4);
        public static void Nodes5(NodeKit kit) => Slice(kit, 5);
        public static void Nodes6(NodeKit kit) => Slice(kit, 6);
        public static void Nodes7(NodeKit kit) => Slice(kit, 7);
        public static void Nodes8(NodeKit kit) => Slice(kit, 8);
        public static void Nodes9(NodeKit kit) => Slice(kit, 9);
        public static void Nodes10(NodeKit kit) => Slice(kit, 10);
        public static void Nodes11(NodeKit kit) => Slice(kit, 11);
        public static void Nodes12(NodeKit kit) => Slice(kit, 12);
        public static void Nodes13(NodeKit kit) => Slice(kit, 13);
        public static void Nodes14(NodeKit kit) => Slice(kit, 14);
        public static void Nodes15(NodeKit kit) => Slice(kit, 15);
        public static void Nodes16(NodeKit kit) => Slice(kit, 16);
        public static void Nodes17(NodeKit kit) => Slice(kit, 17);
        public static void Nodes18(NodeKit kit) => Slice(kit, 18);
        public static void Nodes19(NodeKit kit) => Slice(kit, 19);
        public static void Nodes20(NodeKit kit) => Slice(kit, 20);
        public static void Nodes21(NodeKit kit) => Slice(kit, 21);
        public static void Nodes22(NodeKit kit) => Slice(kit, 22);
        public static void Nodes23(NodeKit kit) => Slice(kit, 23);
        public static void Nodes24(NodeKit kit) => Slice(kit, 24);
        public static void Nodes25(NodeKit kit) => Slice(kit, 25);
        public static void Nodes26(NodeKit kit) => Slice(kit, 26);
        public static void Nodes27(NodeKit kit) => Slice(kit, 27);
        public static void Nodes28(NodeKit kit) => Slice(kit, 28);
        public static void Nodes29(NodeKit kit) => Slice(kit, 29);
        public static void Nodes30(NodeKit kit) => Slice(kit, 30);
        public static void Nodes31(NodeKit kit) => Slice(kit, 31);

        /// <summary>The game's public, closed types, sorted by dotted name; a type that can't be loaded is passed over.</summary>
        private static List<Type> Scanned()
        {
            if (_types != null) return _types;
            Type[] all;
            try { all = typeof(GameBindings).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { all = e.Types; }
            var found = new List<Type>();
            foreach (Type t in all)
                try
                {
                    if (t != null && t.IsVisible && !t.ContainsGenericParameters && !typeof(Delegate).IsAssignableFrom(t)
                        && !typeof(Attribute).IsAssignableFrom(t) && !Kept(t)) found.Add(t);
                }
                catch (Exception) { }
            found.Sort((a, b) => string.CompareOrdinal(NodeRules.Dotted(a), NodeRules.Dotted(b)));
            return _types = found;
        }

        /// <summary>Whether a type, or one it is nested in, is marked NoModNode.</summary>
        private static bool Kept(Type t) => t != null && (t.IsDefined(typeof(NoModNodeAttribute), false) || Kept(t.DeclaringType));

        /// <summary>Whether the convention makes a type's members nodes: marked ModNode, or allowed by NodeRules with no denied word in its name.</summary>
        private static bool Reach(Type t) => t.IsDefined(typeof(ModNodeAttribute), false)
            || NodeRules.InAllowed(t) && !NodeRules.IsDenied(t) && !NodeRules.Words(t.Name).Any(NodeRules.DeniedWords.Contains);

        /// <summary>Whether a member becomes a node: marked ModNode, or of a reached type, not denied by name, not obsolete.</summary>
        private static bool Wanted(Type t, MemberInfo m, bool reach)
        {
            if (m.IsDefined(typeof(NoModNodeAttribute), false)) return false;
            if (m.IsDefined(typeof(ModNodeAttribute), false)) return true;
            if (!reach || m.IsDefined(typeof(ObsoleteAttribute), false) || NodeRules.DeniedMembers.Contains(t.Name + "." + m.Name)) return false;
            return !NodeRules.Words(m.Name).Any(NodeRules.DeniedWords.Contains);
        }

        /// <summary>Methods that are the engine's or .NET's business, not a graph's: Unity's messages, handlers, object's own.</summary>
        private static bool Plumbing(Type t, MethodInfo m) =>
            m.Name is "ToString" or "Equals" or "GetHashCode" or "CompareTo" or "Dispose" or "Deconstruct"
            || m.Name.Length > 2 && m.Name.StartsWith("On", StringComparison.Ordinal) && char.IsUpper(m.Name[2])
            || typeof(MonoBehaviour).IsAssignableFrom(t) && m.GetParameters().Length == 0
                && m.Name is "Awake" or "Start" or "Update" or "FixedUpdate" or "LateUpdate" or "Reset";

        private static IEnumerable<T> Sorted<T>(IEnumerable<T> members) where T : MemberInfo => members.OrderBy(m => m.Name, StringComparer.Ordinal);

        /// <summary>One member bound; a member that fails is passed over with a warning, never stopping the rest.</summary>
        private static void Safe(Type t, MemberInfo m, Action bind)
        {
            try { bind(); }
            catch (Exception e) { Debug.LogWarning("[Graphs] " + NodeRules.Dotted(t) + "." + m.Name + " is no node: " + e.Message); }
        }

        /// <summary>Every member of the types in one slice: a type goes to slice (its place in the sorted order) mod 32.</summary>
        private static void Slice(NodeKit kit, int slice)
        {
            List<Type> types = Scanned();
            for (int i = slice; i < types.Count; i += Slices)
            {
                Type t = types[i];
                if (t.IsEnum) continue;
                bool reach = Reach(t) && !NodeRules.EventsOnly.Contains(NodeRules.Dotted(t));
                string at = NodeRules.Dotted(t) + ".";
                foreach (PropertyInfo p in Sorted(t.GetProperties(Declared)))
                    if (p.GetIndexParameters().Length == 0 && Wanted(t, p, reach))
                        Safe(t, p, () =>
                        {
                            MethodInfo get = p.GetGetMethod(), set = p.GetSetMethod();
                            if (get != null) Node(kit, t, p, "get/" + at + p.Name, true, get.IsStatic, None, p.PropertyType, (o, a) => get.Invoke(o, Unwrapped, null, a, null));
                            if (set != null && !t.IsValueType) Node(kit, t, p, "call/" + at + "set_" + p.Name, false, set.IsStatic, Set(p.PropertyType), typeof(void), (o, a) => set.Invoke(o, Unwrapped, null, a, null));
                        });
                foreach (FieldInfo f in Sorted(t.GetFields(Declared)))
                    if (!f.IsSpecialName && Wanted(t, f, reach))
                        Safe(t, f, () =>
                        {
                            Node(kit, t, f, "get/" + at + f.Name, true, f.IsStatic, None, f.FieldType, (o, a) => f.GetValue(o));
                            if (!f.IsInitOnly && !f.IsLiteral && !t.IsValueType) Node(kit, t, f, "call/" + at + "set_" + f.Name, false, f.IsStatic, Set(f.FieldType), typeof(void), (o, a) => { f.SetValue(o, a[0]); return null; });
                        });
                // Overloads: the one with the fewest inputs keeps the plain id, the next one bound is "(2)", and so on.
                foreach (IGrouping<string, MethodInfo> named in Sorted(t.GetMethods(Declared)).GroupBy(m => m.Name))
                {
                    int bound = 0;
                    foreach (MethodInfo m in named.OrderBy(m => m.GetParameters().Length).ThenBy(m => m.ToString(), StringComparer.Ordinal))
                        if (!m.IsSpecialName && !m.ContainsGenericParameters && !Plumbing(t, m) && Wanted(t, m, reach))
                            Safe(t, m, () =>
                            {
                                (string, Type, object)[] ins = m.GetParameters().Select(p => (p.Name, p.ParameterType, Given(p))).ToArray();
                                if (Node(kit, t, m, "call/" + at + m.Name + (bound == 0 ? "" : "(" + (bound + 1) + ")"), false, m.IsStatic, ins, m.ReturnType,
                                    (o, a) => m.Invoke(o, Unwrapped, null, a, null))) bound++;
                            });
                }
            }
        }

        private static readonly (string, Type, object)[] None = new (string, Type, object)[0];

        private static (string, Type, object)[] Set(Type type) => new[] { ("value", type, (object)null) };

        /// <summary>
        /// One member as a node: a getter is a value node, a method or a setter an action. The pins are the
        /// target (for an instance member), the inputs in order, then what it gives; false where one of them
        /// can't travel on a pin.
        /// </summary>
        private static bool Node(NodeKit kit, Type t, MemberInfo m, string id, bool pure, bool isStatic,
            (string Name, Type Type, object Given)[] ins, Type gives, Func<object, object[], object> call)
        {
            var pins = new List<PinDef>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            if (!isStatic) pins.Add(GraphNodes.In(Unique(names, Lower(t.Name)), PinKind.Object, null, NodeRules.Dotted(t),
                "The " + ModRead.Spaced(t.Name).ToLowerInvariant() + " it works on"));
            foreach ((string Name, Type Type, object Given) i in ins)
            {
                PinDef pin = Pin(i.Type, Unique(names, i.Name), false, i.Given);
                if (pin == null) return false;
                pins.Add(pin);
            }
            PinDef result = gives == typeof(void) ? null : Pin(gives, pure ? "value" : "result", true);
            if (result == null && gives != typeof(void)) return false;
            if (result != null) pins.Add(result);
            string title = pure || !id.Contains(".set_") ? Title(m.Name) : "Set " + Lower(ModRead.Spaced(m.Name));
            string tip = NodeRules.Dotted(t) + "." + m.Name + (pure ? "" : "(" + string.Join(", ", ins.Select(i => i.Name)) + ")") + ", from the game's code";
            bool simple = Mark(t, m)?.Simple ?? false;
            NodeDef def = pure ? GraphNodes.Pure(id, title, Category(t), simple, tip, pins.ToArray())
                : GraphNodes.Act(id, title, Category(t), Mark(t, m)?.Side ?? NodeSide.Authority, simple, tip, pins.ToArray());
            def.Keywords = new[] { t.Name, m.Name };
            Value empty = result != null ? Value.Empty(result.Kind) : Value.Nothing;
            int next = pure ? Next.Back : Next.Continue;
            kit.Add(def, s =>
            {
                int at = 0;
                object self = isStatic ? null : Arg(s.In(at++), t);
                // Nothing to read from gives the kind's empty value; an action on nothing, or on the
                // catalog's own, is a problem.
                if (!isStatic && (pure ? self == null : !GraphGen.InWorld(s, self)))
                {
                    if (result != null) s.Out(0, empty);
                    return next;
                }
                var args = new object[ins.Length];
                for (int i = 0; i < args.Length; i++) args[i] = Arg(s.In(at++), ins[i].Type);
                object r = call(self, args.Length == 0 ? null : args);
                if (result != null) s.Out(0, ToValue(r, result.Kind));
                return next;
            });
            return true;
        }

        /// <summary>A static event as an event node; it is hooked while a graph listens. Instance events have no one object to hear.</summary>
        private static void Hear(NodeKit kit, Type t, EventInfo e)
        {
            MethodInfo invoke = e.EventHandlerType?.GetMethod("Invoke");
            MethodInfo add = e.GetAddMethod();
            if (invoke == null || add == null || !add.IsStatic || invoke.ReturnType != typeof(void) || !Wanted(t, e, Reach(t))) return;
            ParameterInfo[] ps = invoke.GetParameters();
            if (ps.Length > GraphEvents.MostValues) return;
            var pins = new PinDef[ps.Length];
            var names = new HashSet<string>(StringComparer.Ordinal);
            // Action's own names (obj, arg1 ...) say nothing, so its pins are named by their type.
            bool spoken = e.EventHandlerType.Namespace != "System";
            for (int i = 0; i < ps.Length; i++)
            {
                Type type = ps[i].ParameterType;
                if ((pins[i] = Pin(type, Unique(names, spoken ? ps[i].Name : Lower((Nullable.GetUnderlyingType(type) ?? type).Name)), true)) == null) return;
            }
            string id = "event/" + NodeRules.Dotted(t) + "." + e.Name;
            PinKind[] kinds = pins.Select(p => p.Kind).ToArray();
            NodeSide side = Mark(t, e)?.Side ?? NodeSide.Everywhere;
            Delegate handler = null;
            GraphEvent heard = null;
            heard = new GraphEvent(id, side, on =>
            {
                if (handler == null) handler = Handler(e.EventHandlerType, ps, args => Raise(heard, args, kinds));
                if (on) e.AddEventHandler(null, handler);
                else e.RemoveEventHandler(null, handler);
            });
            NodeDef def = GraphNodes.Event(id, Title(e.Name), Category(t), side, Mark(t, e)?.Simple ?? false,
                NodeRules.Dotted(t) + "." + e.Name + ", an event of the game's code", pins);
            def.Keywords = new[] { t.Name, e.Name };
            kit.Add(def, heard);
        }

        /// <summary>A delegate of the event's own type that hands its arguments on, boxed.</summary>
        private static Delegate Handler(Type type, ParameterInfo[] ps, Action<object[]> heard)
        {
            ParameterExpression[] args = ps.Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression boxed = Expression.NewArrayInit(typeof(object), args.Select(a => (Expression)Expression.Convert(a, typeof(object))));
            return Expression.Lambda(type, Expression.Invoke(Expression.Constant(heard), boxed), args).Compile();
        }

        private static void Raise(GraphEvent heard, object[] args, PinKind[] kinds)
        {
            Value[] values = heard.Open();
            if (values == null) return;
            for (int i = 0; i < args.Length; i++) values[i] = ToValue(args[i], kinds[i]);
            heard.Fire(values);
        }

        private static ModNodeAttribute Mark(Type t, MemberInfo m) => m.GetCustomAttribute<ModNodeAttribute>(false) ?? t.GetCustomAttribute<ModNodeAttribute>(false);

        /// <summary>"Game code (advanced)/Player/Character": by where the type is in the game.</summary>
        private static string Category(Type t)
        {
            string dotted = NodeRules.Dotted(t);
            string ns = t.Namespace;
            return NodeCatalog.GameCode + "/" + (ns == null ? dotted : ns.Replace('.', '/') + "/" + dotted.Substring(ns.Length + 1));
        }

        /// <summary>The name, or the name with 2, 3 ... after it where a pin already has it.</summary>
        private static string Unique(HashSet<string> names, string name)
        {
            string named = string.IsNullOrEmpty(name) ? "value" : name;
            name = named;
            for (int n = 2; !names.Add(name); n++) name = named + n;
            return name;
        }

        /// <summary>A member's name as a title: "maxHealth" reads "Max health".</summary>
        private static string Title(string name)
        {
            string spaced = ModRead.Spaced(name);
            return spaced.Length == 0 ? spaced : char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
        }

        private static string Lower(string name) => string.IsNullOrEmpty(name) ? "value" : char.ToLowerInvariant(name[0]) + name.Substring(1);

        /// <summary>An input's default where it has a plain one: a number, a yes/no, words, an enum's name.</summary>
        private static object Given(ParameterInfo p)
        {
            object d = p.HasDefaultValue ? p.DefaultValue : null;
            if (d != null && p.ParameterType.IsEnum) return Enum.GetName(p.ParameterType, d);
            return d is bool || d is string || d is char || d != null && d.GetType().IsPrimitive ? d : null;
        }

        /// <summary>The pin a .NET type travels on, or null where it can't travel: by-ref, pointers, open generics, delegates, denied types.</summary>
        private static PinDef Pin(Type t, string name, bool output, object given = null)
        {
            PinKind? kind = KindOf(t, out string type);
            if (kind == null) return null;
            PinDef pin = output ? GraphNodes.Out(name, kind.Value, type) : GraphNodes.In(name, kind.Value, given, type);
            if (kind == PinKind.Enum) pin.Choices = NodeRules.Offered(Nullable.GetUnderlyingType(t) ?? t);
            return pin;
        }

        private static PinKind? KindOf(Type t, out string type)
        {
            type = null;
            if (t == null || t.IsByRef || t.IsPointer || t.IsByRefLike || t.ContainsGenericParameters || t.IsArray && !t.IsSZArray) return null;
            t = Nullable.GetUnderlyingType(t) ?? t;
            if (t == typeof(bool)) return PinKind.Bool;
            if (t == typeof(string) || t == typeof(char)) return PinKind.Text;
            if (t == typeof(float) || t == typeof(double) || t == typeof(decimal)) return PinKind.Float;
            if (t.IsPrimitive) return t == typeof(IntPtr) || t == typeof(UIntPtr) ? null : PinKind.Int;
            if (t == typeof(Vector2) || t == typeof(Vector3) || t == typeof(Vector2Int) || t == typeof(Vector3Int)) return PinKind.Vector;
            if (t == typeof(Color) || t == typeof(Color32)) return PinKind.Colour;
            if (t == typeof(Value) || t == typeof(object)) return PinKind.Any;
            Type el = Element(t);
            if (el != null)
            {
                PinKind? k = KindOf(el, out string inner);
                if (k == null || k == PinKind.List) return null;
                type = k == PinKind.Object || k == PinKind.Enum ? inner : k == PinKind.Any ? null : k.ToString();
                return PinKind.List;
            }
            if (!t.IsEnum && (t.IsGenericType || typeof(Delegate).IsAssignableFrom(t) || NodeRules.IsDenied(t) && !t.IsDefined(typeof(ModNodeAttribute), false))) return null;
            type = NodeRules.Dotted(t);
            GraphTypes.Add(type, t);
            return t.IsEnum ? PinKind.Enum : PinKind.Object;
        }

        /// <summary>What a list a graph can carry holds: one-dimensional arrays and the list shapes a List can stand in for.</summary>
        private static Type Element(Type t)
        {
            if (t.IsSZArray) return t.GetElementType();
            if (!t.IsGenericType) return null;
            Type d = t.GetGenericTypeDefinition();
            return d == typeof(List<>) || d == typeof(IList<>) || d == typeof(IReadOnlyList<>) || d == typeof(ICollection<>)
                || d == typeof(IReadOnlyCollection<>) || d == typeof(IEnumerable<>) ? t.GetGenericArguments()[0] : null;
        }

        /// <summary>A graph value as the .NET type a member takes, the way Value reads it: whole numbers floored and held in range.</summary>
        private static object Arg(Value v, Type t)
        {
            if (t == typeof(Value)) return v;
            Type under = Nullable.GetUnderlyingType(t);
            if (under != null) return v.Held == Held.Nothing ? null : Arg(v, under);
            if (t == typeof(bool)) return v.Bool;
            if (t == typeof(string)) return v.Text;
            if (t == typeof(char)) return v.Text.Length > 0 ? v.Text[0] : '\0';
            if (t == typeof(float)) return v.Float;
            if (t == typeof(double)) return v.Double;
            if (t == typeof(decimal)) return (decimal)v.Double;
            if (t.IsEnum) return Helper("Read", t).Invoke(null, new object[] { v });
            if (t.IsPrimitive)
            {
                double d = double.IsNaN(v.Double) ? 0 : Math.Floor(v.Double);
                try { return Convert.ChangeType(d, t, CultureInfo.InvariantCulture); }
                catch (OverflowException) { return t.GetField(d < 0 ? "MinValue" : "MaxValue").GetValue(null); }
            }
            if (t == typeof(Vector2)) return v.Vector2;
            if (t == typeof(Vector3)) return v.Vector3;
            if (t == typeof(Vector2Int)) return Vector2Int.FloorToInt(v.Vector2);
            if (t == typeof(Vector3Int)) { Vector3 p = v.Vector3; return new Vector3Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y), Mathf.FloorToInt(p.z)); }
            if (t == typeof(Color)) return v.Colour;
            if (t == typeof(Color32)) return (Color32)v.Colour;
            if (t == typeof(object)) return Boxed(v);
            Type el = Element(t);
            if (el != null)
            {
                List<Value> items = v.List ?? new List<Value>();
                IList made = t.IsArray ? Array.CreateInstance(el, items.Count) : (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(el));
                for (int i = 0; i < items.Count; i++)
                    if (t.IsArray) made[i] = Arg(items[i], el);
                    else made.Add(Arg(items[i], el));
                return made;
            }
            if (t.IsValueType) return t.IsInstanceOfType(v.Object) ? v.Object : Activator.CreateInstance(t);
            // A component is found on the object given, or above it, as Objects finds it for every node.
            return Helper("As", t).Invoke(null, new[] { v.Object });
        }

        /// <summary>What an object input is given: the value's own .NET form.</summary>
        private static object Boxed(Value v) => v.Held switch
        {
            Held.Bool => v.Bool,
            Held.Int => v.Int,
            Held.Float => v.Float,
            Held.Text => v.Text,
            Held.Vector => v.Vector3,
            Held.Colour => v.Colour,
            Held.List => v.List,
            Held.Map => v.Map,
            _ => v.Object,
        };

        /// <summary>A .NET value as a graph value; it becomes a list only on a list pin (a Transform is enumerable too).</summary>
        private static Value ToValue(object o, PinKind kind)
        {
            if (kind == PinKind.List && o is IEnumerable items && !(o is string))
            {
                var list = new List<Value>();
                foreach (object item in items) list.Add(ToValue(item, PinKind.Any));
                return Value.Of(list);
            }
            switch (o)
            {
                case null: return Value.Nothing;
                case Value v: return v;
                case bool b: return Value.Of(b);
                case string text: return Value.Of(text);
                case char c: return Value.Of(c.ToString());
                case float f: return Value.Of(f);
                case double d: return Value.Of(d);
                case decimal m: return Value.Of((double)m);
                case ulong u: return Value.Of(u > long.MaxValue ? long.MaxValue : (long)u);
                case Enum e: return (Value)Helper("Write", e.GetType()).Invoke(null, new object[] { e });
                case Vector2 v2: return Value.Of(v2);
                case Vector3 v3: return Value.Of(v3);
                case Vector2Int i2: return Value.Vector(i2.x, i2.y);
                case Vector3Int i3: return Value.Vector(i3.x, i3.y, i3.z);
                case Color colour: return Value.Of(colour);
                case Color32 c32: return Value.Of((Color)c32);
                case IConvertible n when o.GetType().IsPrimitive: return Value.Of(n.ToInt64(CultureInfo.InvariantCulture));
                default: return Value.Obj(o);
            }
        }

        /// <summary>A shared helper closed over one type, made once per type.</summary>
        private static MethodInfo Helper(string name, Type t)
        {
            if (!Closed.TryGetValue((name, t), out MethodInfo m))
                Closed[(name, t)] = m = name == "As" ? typeof(Objects).GetMethod("As").MakeGenericMethod(t) : typeof(GraphEnum<>).MakeGenericType(t).GetMethod(name);
            return m;
        }
    }
}
