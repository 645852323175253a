/*
 * Builds the toolbar over the graph view and keeps its texts in step with the open graph document.
 * GraphBarBuild creates the toolbar's elements once and keeps them in fields. GraphHead then reads
 * _graph and rewrites the crumb, the read-only row, the title, the file line and the problem
 * count, and finally calls Tabbed. GraphHead returns at once while either the document or the
 * title is missing, so it can be called before the bar is built.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Modding.Bench.Flow;
using Modding.Graphs;

namespace Modding.Bench
{
    // The graph's own bar: the toolbar over the graph, or over the function it has gone into. It shows whose that
    // function is when it is read-only, the file and whether it is saved, and how many problems it has.
    public sealed partial class ModBench
    {
        private void GraphBarBuild()
        {
            // The crumb starts empty; GraphHead fills it in and shows it only while a function is
            // open, and clicking it calls LeaveFunction.
            _graphCrumb = BenchLook.Text("", "f-crumb");
            _graphCrumb.tooltip = "Back to the graph";
            _graphCrumb.RegisterCallback<ClickEvent>(_ => LeaveFunction());
            _graphBar.Add(_graphCrumb);

            _graphTitle = BenchLook.Strong("", "f-bar-title");
            _graphBar.Add(_graphTitle);

            _graphLock = BenchLook.Box("row", "f-lock");
            _graphLock.Add(BenchLook.Text("read-only", "f-chip", "mono", "f-lock-chip"));
            _graphLock.Add(BenchLook.Btn("Copy into my mod", CopyIntoMod, "copy", "sm")
                .Tip("A copy of this function in the mod's own graph, to change"));
            // Hidden until GraphHead finds the document read-only.
            _graphLock.style.display = DisplayStyle.None;
            _graphBar.Add(_graphLock);

            _graphFile = BenchLook.Text("", "dim", "mono");
            _graphBar.Add(_graphFile);
            _graphBar.Add(BenchLook.Box("sp"));

            _graphProblems = BenchLook.Text("", "f-bar-problems");
            _graphBar.Add(_graphProblems);
            // The content rect's centre is a point in the canvas's own space, which GraphPalette
            // takes as the place the node lands.
            _graphBar.Add(BenchLook.Btn("Add node", () => GraphPalette(_graphCanvas.contentRect.center), "plus", "sm")
                .Tip("The palette in the middle of the view (or right-click, or Space, where the pointer is)"));
            var comment = BenchLook.Btn("Comment", () => NoteGraph(false), kinds: "sm ghost");
            comment.Insert(0, new FlowIcon("note", 14));
            comment.tooltip = "A comment box round what is picked (C), else in the middle";
            _graphBar.Add(comment);
            var tidy = BenchLook.Btn("Tidy", TidyGraph, kinds: "sm ghost");
            tidy.Insert(0, new FlowIcon("layout", 14));
            tidy.tooltip = "Lay the nodes out left to right, as the studio's Tidy up does";
            _graphBar.Add(tidy);
            _graphBar.Add(BenchLook.Btn(null, () => GraphStep(true), "undo", "sm ghost").Tip("Undo (Ctrl+Z)"));
            _graphBar.Add(BenchLook.Btn(null, () => GraphStep(false), "redo", "sm ghost").Tip("Redo (Ctrl+Y)"));
            // Zooming by the reciprocal of 1.2 means one zoom out exactly undoes one zoom in.
            _graphBar.Add(BenchLook.Btn(null, () => _graphCanvas.ZoomBy(1f / 1.2f), "minus", "sm ghost").Tip("Zoom out (-)"));
            _graphBar.Add(BenchLook.Btn(null, () => _graphCanvas.ZoomBy(1.2f), "plus", "sm ghost").Tip("Zoom in (+)"));
            // Fit is told to frame only the selection when something is picked, else everything.
            _graphBar.Add(BenchLook.Btn("Fit", () => _graphCanvas.Fit(!_graph.Selected.Empty), kinds: "sm ghost")
                .Tip("Everything in view - or what is picked (F)"));
        }

        private void GraphHead()
        {
            if (_graph == null || _graphTitle == null) return;
            var g = _graph.Top;
            // The name falls back from Title to Name to the word "Graph" when both are empty.
            var title = g.Title.Length > 0 ? g.Title : g.Name.Length > 0 ? g.Name : "Graph";
            var into = _graph.Function;
            // For a read-only function whose Whose is "Base" inside a graph titled "Spawn", the
            // crumb reads "Base  ›  Spawn  ›"; outside a function it is empty.
            _graphCrumb.text = into != null ? (_graph.ReadOnly ? _graph.Whose + "  ›  " + title : title) + "  ›" : "";
            _graphLock.style.display = _graph.ReadOnly ? DisplayStyle.Flex : DisplayStyle.None;
            _graphCrumb.style.display = into != null ? DisplayStyle.Flex : DisplayStyle.None;
            _graphTitle.text = into != null
                ? (string.IsNullOrEmpty(into.Title) ? into.Name : into.Title)
                : title;
            _graphFile.text = _graph.File + (_graph.Unsaved ? "  ·  not saved" : "");
            var n = _graph.Problems.Count;
            var away = _graph.ProblemsInFile;
            // With 2 problems here and 5 in the file this reads "2 problems, more elsewhere"; with
            // 0 here and 1 in the file, "1 problem elsewhere in the file"; with none anywhere it
            // is empty.
            _graphProblems.text =
                n > 0 ? (n == 1 ? "1 problem" : $"{n} problems") + (away > n ? ", more elsewhere" : "")
                : away > 0 ? (away == 1 ? "1 problem" : $"{away} problems") + " elsewhere in the file" : "";
            Tabbed();
        }
    }
}
