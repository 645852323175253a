/*
 * Small helper objects that each hold the state one side-panel or toolbar callback needs and pass
 * it back into the owning ModBench. The pair-list helpers wrap every change to a graph variable's
 * array of key/value pairs in owner.SideEdit with the document. Adding or removing a pair also
 * calls GraphSideNow afterwards. The rename helper commits an inline text field at most once. The
 * tool rail builds icon buttons and flips canvas flags, and the pager clamps a page number, stores
 * it and rebuilds the list.
 */
using System;
using Modding.Bench.Flow;
using Modding.Graphs;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        private sealed partial class ThumbPick
        {
            internal void Choose(int i)
            {
                // The index is stored before Compose runs, so Compose sees the new choice; i must
                // be a valid index into panel.things or the label lookup throws.
                panel.thing = i;
                pick.Q<Label>().text = ModBench.ThingLabel(panel.things[i]);
                panel.Compose();
            }
        }

        private sealed class PairListEdit
        {
            public ModBench owner;
            public GraphDoc doc;
            public GraphVar v;
            public PinDef keyPin;
            public PinDef valuePin;

            internal void AddPairEdit()
            {
                owner.SideEdit(doc, AddPair);
                owner.GraphSideNow();
            }

            internal void AddPair()
            {
                // A value that is not a JArray, null included, is replaced by a new empty array
                // and lost.
                var a = v.Value as JArray;
                if (a == null)
                {
                    v.Value = a = new JArray();
                }
                // Each pair is a two-element array, key first, seeded with GraphDoc.Zero for each
                // pin's kind.
                a.Add(new JArray(new object[] { GraphDoc.Zero(keyPin.Kind), GraphDoc.Zero(valuePin.Kind) }));
            }
        }

        private sealed class PairRowEdit
        {
            public int at;
            public PairListEdit list;

            internal void SetKey(JToken t)
            {
                // The closure captures this row's index; slot 0 is the key, and SetValue writes
                // slot 1.
                list.owner.SideEdit(list.doc, () => ModBench.Pair(list.v, at, 0, t));
            }

            internal void SetValue(JToken t)
            {
                list.owner.SideEdit(list.doc, () => ModBench.Pair(list.v, at, 1, t));
            }

            internal void Remove()
            {
                // Removal shifts every later pair down by one, so the indices held by later rows
                // no longer match the array; GraphSideNow follows, as in AddPairEdit.
                list.owner.SideEdit(list.doc, RemoveNow);
                list.owner.GraphSideNow();
            }

            internal void RemoveNow()
            {
                (list.v.Value as JArray)?.RemoveAt(at);
            }
        }

        private sealed class VarRename
        {
            public bool done;
            public TextField input;
            public ModBench owner;
            public GraphDoc doc;
            public GraphVar v;

            internal void Commit()
            {
                // Enter and focus loss can both reach Commit, and this flag lets only the first
                // one rename.
                if (done)
                {
                    return;
                }
                done = true;
                // The text is read before the field is removed from the hierarchy.
                string name = input.value;
                input.RemoveFromHierarchy();
                owner.RenameVarEverywhere(doc, v, name);
            }

            internal void OnKeyDown(KeyDownEvent e)
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
                {
                    Commit();
                    return;
                }
                if (e.keyCode == KeyCode.Escape)
                {
                    // Setting done without renaming keeps a later focus loss from committing the
                    // cancelled edit.
                    done = true;
                    input.RemoveFromHierarchy();
                }
            }

            internal void OnFocusOut(FocusOutEvent e)
            {
                Commit();
            }

            internal void FocusInput()
            {
                input.Focus();
                input.SelectAll();
            }
        }

        private sealed class ToolRail
        {
            public ModBench owner;
            public VisualElement rail;

            internal void AddTool(PixelCanvas.Tool tool, string icon, string tip)
            {
                VisualElement b = BenchLook.Box(new[] { "b-tool" });
                b.Add(new Icon(icon, 16f));
                b.tooltip = tip;
                b.RegisterCallback<ClickEvent>(_ => owner.SetTool(tool));
                // A second button for the same tool overwrites the first in the dictionary.
                owner._tools[tool] = b;
                rail.Add(b);
            }

            /// <summary>
            /// Unlike AddTool, the button is not stored in _tools; it is returned so the caller can
            /// keep it.
            /// </summary>
            internal VisualElement AddButton(string icon, string tip, Action click)
            {
                VisualElement b = BenchLook.Box(new[] { "b-tool" });
                b.Add(new Icon(icon, 16f));
                b.tooltip = tip;
                b.RegisterCallback<ClickEvent>(_ => click());
                rail.Add(b);
                return b;
            }

            internal void ToggleMirror()
            {
                owner.SetMirror(!owner._canvas.Mirror);
            }

            internal void ToggleGrid()
            {
                owner._canvas.Grid = !owner._canvas.Grid;
                // The "on" class tracks the new flag so the button shows the current state.
                owner._gridTool.EnableInClassList("on", owner._canvas.Grid);
            }

            internal void ToggleGuide()
            {
                owner._canvas.ShowGuide = !owner._canvas.ShowGuide;
                owner._guideTool.EnableInClassList("on", owner._canvas.ShowGuide);
            }

            internal void Undo()
            {
                owner._canvas.Undo();
            }

            internal void Redo()
            {
                owner._canvas.Redo();
            }
        }

        private sealed class ListPager
        {
            public ModBench owner;
            public bool weapons;
            public int pages;
            public int page;

            internal void GoTo(int to)
            {
                // The page is stored per weapons flag; with pages 5, asking for 7 stores 4 and
                // asking for -1 stores 0.
                owner._listPages[weapons] = Mathf.Clamp(to, 0, pages - 1);
                owner._pagedWith = owner._entry;
                owner.List();
            }

            internal void Previous()
            {
                // page is the value given when the pager was set up, so Previous and Next step
                // from it, not from _listPages.
                GoTo(page - 1);
            }

            internal void Next()
            {
                GoTo(page + 1);
            }
        }
    }
}
