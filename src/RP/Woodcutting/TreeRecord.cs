using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace RP.Woodcutting
{
    /// <summary>
    /// What this machine knows about one tree: its cuts on either side, how tall it is, and its fall.
    /// </summary>
    public sealed class TreeRecord
    {
        /// <summary>A full cut, in depth units.</summary>
        public const int Whole = 10000;

        /// <summary>Who worked it, and how much.</summary>
        public readonly List<KeyValuePair<ulong, int>> Work = new List<KeyValuePair<ulong, int>>();

        public TreeKey Key;
        public int Kind;
        public float FullTall;
        public TreeStage Stage;
        public Growth Growth;

        /// <summary>How cut to either side, in depth units, 0-10000. <see cref="Back"/> and
        /// <see cref="Through"/> count the cuts behind and through the notch.</summary>
        public int NotchLeft, NotchRight, Back, Through;
        /// <summary>Which side the notch is on, +1 / -1 / 0.</summary>
        public sbyte NotchSide;
        public bool Loose, Creaking;
        public int Blows;
        public double LastBlowGame;
        public sbyte FallDir;
        public bool Slow;
        public double FallAt;
        /// <summary>Who held the axe when it went. Zero is a tree nobody fell.</summary>
        public ulong Faller;
        /// <summary>How tall it was when it fell; 0 is none saved.</summary>
        public float FallTall;
        /// <summary>How big the tree stood when it went.</summary>
        public Growth FellAs;
        public double FelledAtGame;
        public bool Quiet;
        /// <summary>How many times the trunk has been felled over the record's life.</summary>
        public int Fellings;

        /// <summary>
        /// Adds to the actor's running total and keeps the order in which actors first worked.
        /// Nothing is recorded for actor 0 or for a non-positive amount.
        /// </summary>
        public void Worked(ulong actor, int amount)
        {
            if (actor == 0 || amount <= 0) return;
            for (var i = 0; i < Work.Count; i++)
                if (Work[i].Key == actor) { Work[i] = new KeyValuePair<ulong, int>(actor, Work[i].Value + amount); return; }
            Work.Add(new KeyValuePair<ulong, int>(actor, amount));
        }

        /// <summary>How tall it is now: a felled tree is as tall as its growth allows, any other
        /// stage is <see cref="FullTall"/>.</summary>
        public float CurrentTall(TreesConfig c)
        {
            // Only a felled tree takes its height from regrowth. A felled sapling or young tree is
            // capped by the config heights, and any other growth counts as 0 tall.
            if (Stage != TreeStage.Felled) return FullTall;
            switch (Growth)
            {
                case Growth.Sapling: return Math.Min(FullTall, c.SaplingTall);
                case Growth.Young: return Math.Min(FullTall, c.YoungTall);
                default: return 0;
            }
        }

        /// <summary>
        /// A felled tree can be cut again once Growths.Stands accepts its regrowth. A falling tree
        /// never can.
        /// </summary>
        public bool Fellable => Stage == TreeStage.Standing || (Stage == TreeStage.Felled && Growths.Stands(Growth));

        public bool HasCuts => NotchLeft > 0 || NotchRight > 0 || Back > 0 || Through > 0 || NotchSide != 0;

        public void ClearCuts()
        {
            NotchLeft = NotchRight = Back = Through = 0; NotchSide = 0;
            Loose = Creaking = false; Blows = 0; LastBlowGame = 0; Work.Clear();
        }

        /// <summary>
        /// Fields that only mean something at one stage are blanked at the others, so views of
        /// alike trees compare equal. Growth shows only when felled, and the fall direction never
        /// shows while standing. Slow and FellAs show only while falling.
        /// </summary>
        public TreeView View()
        {
            var view = new TreeView
            {
                Stage = Stage,
                Growth = Stage == TreeStage.Felled ? Growth : Growth.Stump,
                FallDir = Stage == TreeStage.Standing ? (sbyte)0 : FallDir,
                Slow = Stage == TreeStage.Falling && Slow,
                FellAs = Stage == TreeStage.Falling ? FellAs : Growth.Stump,
            };
            // A tree that cannot be cut shows no notch, creak or depths, even if its record still
            // holds cuts.
            if (!Fellable) return view;
            view.NotchSide = NotchSide;
            view.Loose = Loose;
            view.Creaking = Creaking;
            // Q carries depth in 1/16ths, with any positive cut at least 1 and a cap of 15. So
            // 0.02 gives 1, 0.2 gives 3 and 0.9 gives 14. The cap keeps the value within Pack's
            // four bits.
            view.DepthLeft = Q(DepthOf(-1));
            view.DepthRight = Q(DepthOf(+1));
            return view;
        }

        /// <summary>How deep the tree is cut on this side, 0-1.</summary>
        public float DepthOf(sbyte side)
        {
            // The notch alone reaches 0.4 at a full cut, and counts above Whole are capped.
            // NotchLeft 5000 gives 0.2. Side 0 reads the right side.
            var notch = 0.4f * Math.Min(Whole, side < 0 ? NotchLeft : NotchRight) / Whole;
            if (NotchSide == 0)
                return notch;
            // On the notch side the through cut adds up to 0.5 past a full notch, so a full
            // through cut reads 0.9.
            if (side == NotchSide)
                return 0.4f + 0.5f * Math.Min(Whole, Through) / Whole;
            // Away from the notch, the back cut reaches 0.55 and only counts where it goes deeper
            // than that side's notch.
            return Math.Max(notch, 0.55f * Math.Min(Whole, Back) / Whole);
        }

        /// <summary>A side's depth in 1/16ths, never rounding a real cut to nothing - how
        /// <see cref="TreeView.Pack"/> carries it.</summary>
        public static byte Q(float depth) => depth <= 0 ? (byte)0 : (byte)Math.Max(1, Math.Min(15, Math.Round(depth * 16)));

        /// <summary>Whether a depth is a real cut, by the same rounding as <see cref="Q"/>.</summary>
        public static bool RealCut(float depth) => Math.Round(depth * 16) >= 1;

        public JObject ToJson()
        {
            var j = new JObject
            {
                ["k"] = new JArray(Key.X, Key.Y),
                ["kind"] = Kind,
                ["tall"] = Math.Round(FullTall, 3),
            };
            // Zero values and false flags are left out, and FromJson reads a missing key as 0.
            // Omitting them round-trips and keeps records short.
            void Put(string name, int v) { if (v != 0) j[name] = v; }
            void Flag(string name, bool v) { if (v) j[name] = 1; }
            Put("st", (byte)Stage);
            Put("gr", (byte)Growth);
            Put("nl", NotchLeft); Put("nr", NotchRight); Put("bk", Back); Put("th", Through);
            Put("ns", NotchSide);
            Flag("lo", Loose); Flag("cr", Creaking); Put("bl", Blows);
            if (Work.Count > 0)
            {
                var w = new JArray();
                foreach (var e in Work)
                    w.Add(new JArray(e.Key.ToString(), e.Value));
                j["wk"] = w;
            }
            // The last blow time is kept only while cuts remain.
            if (HasCuts && LastBlowGame != 0) j["lb"] = Math.Round(LastBlowGame, 3);
            Put("fd", FallDir); Flag("sl", Slow); Put("fe", Fellings);
            if (FallTall > 0) j["ft"] = Math.Round(FallTall, 3);
            Put("fg", (byte)FellAs);
            // The 64-bit ids, here and in "wk", are written as strings so a JSON reader that holds
            // numbers as doubles cannot round them.
            if (Faller != 0) j["by"] = Faller.ToString();
            // The felling time is written only for a felled tree and loads as 0 otherwise.
            if (Stage == TreeStage.Felled) j["at"] = Math.Round(FelledAtGame, 3);
            return j;
        }

        public static TreeRecord FromJson(JToken t)
        {
            var j = t as JObject;
            // A key that is missing or of the wrong JSON type reads as 0 rather than throwing.
            int I(string name) { var v = j[name]; return v == null || v.Type != JTokenType.Integer ? 0 : (int)v; }
            bool B(string name) => I(name) != 0;
            double D(string name) { var v = j[name]; return v == null || (v.Type != JTokenType.Float && v.Type != JTokenType.Integer) ? 0 : (double)v; }
            var key = j?["k"] as JArray;
            // Anything but an object with at least two key coordinates gives null.
            if (j == null || key == null || key.Count < 2) return null;
            // Stage and FellAs are clamped to 0-2, and the notch and fall sides are reduced to
            // their sign. Out-of-range numbers still load as valid values.
            var r = new TreeRecord
            {
                Key = new TreeKey((int)key[0], (int)key[1]),
                Kind = I("kind"),
                FullTall = (float)D("tall"),
                Stage = (TreeStage)(byte)Math.Max(0, Math.Min(2, I("st"))),
                Growth = Growths.Of(I("gr")),
                NotchLeft = I("nl"),
                NotchRight = I("nr"),
                Back = I("bk"),
                Through = I("th"),
                NotchSide = (sbyte)Math.Sign(I("ns")),
                Loose = B("lo"),
                Creaking = B("cr"),
                Blows = I("bl"),
                LastBlowGame = D("lb"),
                FallDir = (sbyte)Math.Sign(I("fd")),
                Slow = B("sl"),
                Fellings = I("fe"),
                FallTall = (float)D("ft"),
                FellAs = (Growth)(byte)Math.Max(0, Math.Min(2, I("fg"))),
                FelledAtGame = D("at"),
            };
            // An unparsable faller id leaves Faller at 0.
            if (j["by"] != null && ulong.TryParse((string)j["by"], out var by)) r.Faller = by;
            // Work entries go through Worked, so malformed pairs are skipped. Zero actors and
            // non-positive amounts are dropped, and repeated actors are merged.
            if (j["wk"] is JArray wk)
                foreach (var e in wk)
                    if (e is JArray pair && pair.Count >= 2 && ulong.TryParse((string)pair[0], out var who) && pair[1].Type == JTokenType.Integer)
                        r.Worked(who, (int)pair[1]);
            return r;
        }
    }
}
