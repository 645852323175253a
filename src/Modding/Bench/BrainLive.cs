/*
 * Lists the live brains within 30 units of the active camera and shows the picked one's scores and
 * its map over the graph canvas. Section builds the list once and refreshes it every 250 ms
 * through Fill, which rebuilds every row from scratch. Clicking a row stores that brain in the
 * shared static _picked and clears _drawn, so the next Draw rebuilds the map. Draw keeps a single
 * BrainMapView laid over the canvas and rebuilds it only when the picked brain's plan changes;
 * otherwise it only marks the running activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Modding.Brains;
using Modding.Graphs;
using Player;
using Modding.Bench.Flow;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>The brains near the camera, and one of them picked: the
    /// scores it is running on, its plan and how often it thinks, and its
    /// brain drawn as a map over the graph canvas.
    ///
    /// The numbers are read off the brain itself, so the list agrees with
    /// the bot.</summary>
    public static class BrainLive
    {
        /// <summary>
        /// Distance limit from the camera, in world units; Most caps the rows at the ten nearest.
        /// </summary>
        const float Near = 30f;
        const int Most = 10;
        /// <summary>
        /// Shared across refreshes: the picked brain, the plan and canvas document the map was last
        /// built for, and the map view itself.
        /// </summary>
        static NpcBrain _picked;
        static NpcMindPlan _drawnFor;
        static bool _drawn;
        static BrainOverview.Brain _brain;
        static BrainMapView _map;
        static GraphDoc _under;

        public static void Section(VisualElement left, GraphCanvas canvas)
        {
            if (left == null || canvas == null) return;
            var section = BenchLook.Section("Brains near");
            var list = BenchLook.Box();
            section.Add(list);
            left.Add(section);
            Fill(list, canvas);
            // The list is refilled every 250 ms, so scores and distances stay current while the
            // canvas is open.
            list.schedule.Execute(() => Fill(list, canvas)).Every(250);
        }

        static void Fill(VisualElement list, GraphCanvas canvas)
        {
            list.Clear();
            var camera = Camera.CameraMovement.Active;
            // With no active camera, distances are measured from the world origin.
            var at = camera != null ? (Vector2)camera.transform.position : Vector2.zero;
            var near = new List<(NpcBrain, float)>();
            foreach (var c in Character.All)
            {
                // The Unity null check also drops brains whose objects were destroyed but are
                // still listed.
                if (!(c is NpcBrain brain) || brain == null || !brain.IsAlive) continue;
                float d = Vector2.Distance(at, brain.transform.position);
                if (d < Near) near.Add((brain, d));
            }
            // Nearest first, so the 10-row cap keeps the closest brains.
            near.Sort((a, b) => a.Item2.CompareTo(b.Item2));

            if (near.Count == 0)
            {
                list.Add(BenchLook.Text("Nobody near the camera", "b-hint"));
                return;
            }
            for (int i = 0; i < near.Count && i < Most; i++)
            {
                var brain = near[i].Item1;
                var mind = brain.MindPlan;
                var row = BenchLook.Box("g-graph");
                row.EnableInClassList("on", brain == _picked);
                row.Add(BenchLook.Strong(brain.name));
                row.Add(BenchLook.Text(brain.ActivityName + "  ·  "
                    + (mind != null ? "a mod's brain" : "the game's brain") + "  ·  "
                    + near[i].Item2.ToString("0", CultureInfo.InvariantCulture) + " m",
                    mind != null ? "gold" : "dim"));
                var picked = brain;
                // Picking clears _drawn so Draw rebuilds the map for the new brain, and refills at
                // once instead of waiting for the next tick.
                row.RegisterCallback<ClickEvent>(_ => { _picked = picked; _drawn = false; Fill(list, canvas); });
                if (brain == _picked) row.Add(Scores(brain));
                list.Add(row);
            }
            if (_picked != null && _picked.IsAlive) Draw(canvas);
        }

        static VisualElement Scores(NpcBrain brain)
        {
            var section = BenchLook.Box("g-brain-scores");
            var mind = (INpcMind)brain;
            // One row per activity index, with ▶ on the one whose name matches the running
            // activity.
            int count = Player.NpcMinds.Count(mind);
            for (int k = 0; k < count; k++)
            {
                var name = Player.NpcMinds.Name(mind, k);
                var score = brain.ScoreOf(k);
                bool on = name == brain.ActivityName;
                var row = BenchLook.Box("row");
                row.Add(BenchLook.Text((on ? "▶ " : "   ") + Title(name), on ? "gold" : "dim", "grow"));
                row.Add(BenchLook.Text(score.ToString("0.00", CultureInfo.InvariantCulture), "mono", on ? "gold" : "dim"));
                section.Add(row);
            }
            var plan = brain.MindPlan;
            // Timing is named only when it differs from 0.2 s and stickiness only when it differs
            // from 0.05; for example, Every 0.5 gives ", every 0.5 s".
            if (plan != null)
                section.Add(BenchLook.Text("by " + plan.Source
                    + (plan.Every != 0.2f ? ", every " + plan.Every.ToString("0.##", CultureInfo.InvariantCulture) + " s" : "")
                    + (plan.Stickiness != 0.05f ? ", sticky " + plan.Stickiness.ToString("0.##", CultureInfo.InvariantCulture) : ""), "b-hint"));
            if (BrainCost.Overs > 0)
                section.Add(BenchLook.Text("brain graphs over their time " + BrainCost.Overs
                    + " times: the game's own stood in", "b-problem"));
            return section;
        }

        /// <summary>The title of an activity: the graph name it is filed
        /// under, else the part after its first dot.</summary>
        static string Title(string activity)
        {
            var pair = BrainParts.Activity(activity);
            // Without a graph name, "combat.chase" gives "chase"; a name with no dot stays whole,
            // because IndexOf gives -1 and the substring starts at 0.
            return pair?.Item1 ?? activity.Substring(activity.IndexOf('.') + 1);
        }

        static void Draw(GraphCanvas canvas)
        {
            var plan = _picked.MindPlan;
            // A new view is made when none exists or the canvas sits on another panel, and it must
            // be drawn again.
            if (_map == null || _map.panel != canvas.panel)
            {
                _map = new BrainMapView();
                _map.style.position = Position.Absolute;
                _map.style.right = _map.style.bottom = _map.style.top = _map.style.left = 0;
                _map.style.display = DisplayStyle.None;
                _drawn = false;
            }
            if (_map.parent != canvas) canvas.Add(_map);

            // Another document is open on the canvas: the map is hidden.
            if (_drawn && canvas.Doc != _under) { _map.style.display = DisplayStyle.None; return; }

            // A rebuild happens only on first draw or a changed plan; rebuilding on every 250 ms
            // tick would redo the overview and map each time.
            if (!_drawn || plan != _drawnFor)
            {
                _drawn = true;
                _drawnFor = plan;
                GraphNodes.Ensure();
                var facts = BrainKind.Of(_picked);
                _brain = BrainOverview.Of(BrainMods.Files, in facts, _picked.name);
                _map.style.display = DisplayStyle.Flex;
                _map.Show(BrainMap.Of(_brain), false);
                // Fit waits 30 ms so the map has been laid out before it is sized to the canvas.
                _map.schedule.Execute(() => _map.Fit()).StartingIn(30);
                // Records the canvas document the map was drawn over; if the canvas later shows
                // another document, the map is hidden.
                _under = canvas.Doc;
            }
            // Runs on every refresh to mark the activity now running, even when the map is not
            // rebuilt.
            _map.Live("act." + BrainMap.Safe(_picked.ActivityName));
        }
    }
}
