using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Modding.Patches
{
    /// <summary>One hop down a patch key's path - exactly one of the three kinds, by which of the fields holds anything.</summary>
    public readonly struct PathStep
    {
        public readonly string Name;
        /// <summary>
        /// A step is a place only when Name and Key are both null. Index is 0 for the other two
        /// kinds.
        /// </summary>
        public readonly int Index;
        public readonly string Key;

        public PathStep(string name) { Name = name; Index = 0; Key = null; }
        public PathStep(int index) { Name = null; Index = index; Key = null; }
        /// <summary>
        /// keyed is never read. It only tells this constructor apart from the one for a name.
        /// </summary>
        public PathStep(string key, bool keyed) { Name = null; Index = 0; Key = key; }

        public bool IsField => Name != null;
        public bool IsKey => Key != null;
    }

    /// <summary>
    /// A patch's key, read once: an optional child and component, a path of names, places and keys,
    /// and a + or a - at the end for the operation.
    /// </summary>
    public sealed class PatchKey
    {
        public string Text;
        public List<string> Parts = new List<string>();  // the component's name, in its dotted parts
        public string Child;   // name:component - empty is the object the handler is ON
        public bool Active;    // name:active - the key switches the object on or off
        public int Nth;        // component#1 - which of several components going by the same name
        public PatchOp Op;     // field+ list value - Equipped+ weapon; field- list value...

        // The path below the component: names, places and keys.
        public List<PathStep> Steps = new List<PathStep>();

        public override string ToString() => Text;

        /// <summary>
        /// A field's own key, read into the field's PATH. + or - is the operation, at the end.
        /// A bracket is a place: Players[0], Crops[3].Seeds, settings["title color"].
        /// </summary>
        public static PatchKey Field(string key)
        {
            PatchKey k = new PatchKey { Text = key };
            // The op is taken off first, so "Equipped+" is Append on "Equipped". Only one trailing
            // sign goes: "x--" leaves the path "x-".
            string path = TakeOp(key, k);
            if (path.Length == 0) throw new ModProblem($"\"{key}\" names no field");

            k.Steps = StepsOf(path, key);
            // A field's key cannot start with a bracket: "[0].x" is refused.
            if (!k.Steps[0].IsField) throw new ModProblem($"\"{key}\" starts with a field's name, not [ ]");
            return k;
        }

        /// <summary>
        /// A key on an object: UI/Continue (the object itself), customers/Other:interactable (ON a
        /// child of the object), customers/Other:active (the child switched on or off).
        /// </summary>
        public static PatchKey Object(string key)
        {
            PatchKey k = new PatchKey { Text = key };
            string path = TakeOp(key, k);

            int colon = path.IndexOf(':');
            if (colon >= 0)
            {
                // Cut at the first colon, with slashes trimmed off both ends: "customers/Other/:x"
                // gives the child "customers/Other".
                k.Child = path.Substring(0, colon).Trim('/');
                path = path.Substring(colon + 1);
                if (k.Child.Length == 0) throw new ModProblem($"\"{key}\": nothing named before the :");
            }

            // active takes true or false - never a + or a -
            if (path == "active")
            {
                // "active+" and "active-" are refused.
                if (k.Op != PatchOp.Set) throw new ModProblem($"\"{key}\": active is true or false, not a list");
                k.Active = true;
                return k;
            }

            if (path.Length == 0) throw new ModProblem($"\"{key}\" names no component");

            // Parts stays empty until SplitComponent moves the component's name out of Steps.
            k.Steps = StepsOf(path, key);
            return k;
        }

        /// <summary>
        /// Moves the leading steps into Parts once they name a COMPONENT, by the longest run that
        /// <paramref name="names"/> accepts first. Reads the PARSED steps, never Text, so an op's + or -
        /// can never end up inside a name.
        /// </summary>
        /// <returns>False when there is not a field left after the component.</returns>
        public bool SplitComponent(Func<string, bool> names)
        {
            StringBuilder w = new StringBuilder();
            // The last step is never part of the component, so at least one step is always left
            // for the field.
            for (int i = 0; i < Steps.Count - 1; i++)
            {
                // a component's name is made of names only - a bracket ends the search
                if (!Steps[i].IsField) return false;
                if (w.Length > 0) w.Append('.');
                string n = Steps[i].Name; int nth = 0;
                // hash > 0, so a name that starts with "#" keeps it as part of the name.
                int hash = n.IndexOf('#');
                if (hash > 0)
                {
                    // NumberStyles.None takes digits only: "Move#-1" and "Move# 1" both fail.
                    if (!int.TryParse(n.Substring(hash + 1), NumberStyles.None, CultureInfo.InvariantCulture, out nth)) return false;
                    n = n.Substring(0, hash);
                }
                w.Append(n);

                // The first run the check accepts wins, shortest first: "UnityEngine", then
                // "UnityEngine.UI", then "UnityEngine.UI.Text".
                if (names(w.ToString()))
                {
                    // Earlier steps carry no "#": a step with one that was not accepted has
                    // already ended the search.
                    Parts.Clear(); for (int h = 0; h < i; h++) Parts.Add(Steps[h].Name); Parts.Add(n);
                    Nth = nth;
                    Steps.RemoveRange(0, i + 1);
                    return Steps[0].IsField;
                }
                if (hash > 0) return false;   // # is about components - a field has none
            }
            return false;
        }

        /// <summary>The component's name, joined the way it is written and reported.</summary>
        public string Component => string.Join(".", Parts);

        static string TakeOp(string key, PatchKey k)
        {
            // Spaces before the sign are trimmed too: "Equipped +" reads as "Equipped".
            if (key.EndsWith("+", StringComparison.Ordinal)) { k.Op = PatchOp.Append; return key.Substring(0, key.Length - 1).Trim(); }
            if (key.EndsWith("-", StringComparison.Ordinal)) { k.Op = PatchOp.Take; return key.Substring(0, key.Length - 1).Trim(); }
            k.Op = PatchOp.Set;
            return key.Trim();
        }

        /// <summary>
        /// Cut a path apart. A name is a field's own; a bracket holds a place (a number, -1 the last)
        /// or a key: Crops[3].Seeds, settings["title color"].
        /// </summary>
        public static List<PathStep> StepsOf(string path, string key)
        {
            List<PathStep> steps = new List<PathStep>();
            int i = 0;
            while (i < path.Length)
            {
                char c = path[i];
                if (c == '.')
                {
                    // an empty part: a "." at either end, or two in a row
                    if (i == 0 || i == path.Length - 1 || path[i - 1] == '.') throw new ModProblem($"\"{key}\" has an empty part");
                    i++;
                }
                else if (c == '[')
                {
                    // The first "]" closes the bracket, so a key cannot hold a "]".
                    int close = path.IndexOf(']', i);
                    if (close < 0) throw new ModProblem($"\"{key}\": a [ without its ]");

                    string inside = path.Substring(i + 1, close - i - 1).Trim();
                    if (inside.Length == 0) throw new ModProblem($"\"{key}\": [ ] holds a place (0 the first, -1 the last) or an id");

                    // A leading sign is read, so -1 and +2 are places. "3.5" is not an int and
                    // becomes a key.
                    if (int.TryParse(inside, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int index)) steps.Add(new PathStep(index));
                    else steps.Add(new PathStep(inside.Trim('"', '\''), keyed: true));

                    i = close + 1;
                    // After "]" only ".", "[" or the end may follow: "Crops[3]Seeds" is refused.
                    if (i < path.Length && path[i] != '.' && path[i] != '[') throw new ModProblem($"\"{key}\": a . or [ comes after ]");
                }
                else if (c == ']')
                {
                    throw new ModProblem($"\"{key}\": a ] without its [");
                }
                else
                {
                    int next = i;
                    while (next < path.Length && path[next] != '.' && path[next] != '[' && path[next] != ']') next++;
                    // A name keeps any "#" and inner spaces, and only its ends are trimmed. A part
                    // made only of spaces, as in "a. .b", fails below.
                    string name = path.Substring(i, next - i).Trim();
                    if (name.Length == 0) throw new ModProblem($"\"{key}\" has an empty part");
                    steps.Add(new PathStep(name));
                    i = next;
                }
            }
            if (steps.Count == 0) throw new ModProblem($"\"{key}\" names nothing");
            return steps;
        }

        /// <summary>A place in a list, -1 being the last one.</summary>
        /// <returns>-1 when it points past either end.</returns>
        public static int Place(int index, int count)
        {
            // -1 of 4 is 3. -5 and 4 of 4 both give -1, and with count 0 every index gives -1.
            int place = index < 0 ? count + index : index;
            return place < 0 || place >= count ? -1 : place;
        }
    }
}
