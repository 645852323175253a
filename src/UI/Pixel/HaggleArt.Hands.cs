using UnityEngine;

namespace UI.Pixel
{
    public static partial class HaggleArt
    {
        /// <summary>Which coins the pointer is over: the purse's or the heap's, gold or silver.</summary>
        public static Coins CoinsAt(Vector2Int m)
        {
            if (PurseGoldAt.Contains(m)) return Coins.PurseGold;
            if (PurseSilverAt.Contains(m)) return Coins.PurseSilver;
            if (HeapGoldAt.Contains(m)) return Coins.HeapGold;
            if (HeapSilverAt.Contains(m)) return Coins.HeapSilver;
            return Coins.None;
        }

        /// <summary>The stall behind the counter and the ground before it: dark boards above, trodden earth below.</summary>
        static void Ground(PixelPaint p)
        {
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    if (y < CounterTop)
                    {
                        // Upright boards, a seam every 23 columns, the grain darker toward the top.
                        bool seam = (x + 7) % 23 == 0;
                        int s = seam ? 0 : y < CounterTop / 2 && GameArt.Dither(x, y, 0.5f) ? 1 : 2;
                        p.Set(x, y, Earth[s]);
                    }
                    else if (y >= CounterFront)
                    {
                        float grit = PixelPaint.Hash(x, y, 41);
                        p.Set(x, y, Earth[grit < 0.08f ? 3 : grit < 0.5f ? 1 : 0]);
                    }
                }
            }
        }

        /// <summary>
        /// Where the three hands are and how they are held, and how the ware and the heap are
        /// moved: t, the trader's, rests on the far left and reaches for the coins as the offer
        /// tempts him, wags a finger, slams the counter; sc, his other, rests by the tablet and
        /// scratches each price he names into it, drumming while he loses patience; yr, yours,
        /// comes up from below to point at a fault, to carry gold, to strike the bargain and to
        /// drink on it. When the bargain is struck the heap goes to whoever is paid; when you
        /// part without one the ware is taken back.
        /// </summary>
        static void Hands(in View v, out Hand t, out Hand yr, out Hand sc,
            out Vector2 wShift, out float wShow, out Vector2 hShift, out float coins)
        {
            float time = v.T;
            wShift = Vector2.zero; wShow = 1f; hShift = Vector2.zero; coins = 1f;

            // The trader's hand: toward the heap as far as he is tempted.
            Vector2 heap = new Vector2(HeapX, HeapY - 8);
            float reach = Mathf.Clamp(v.Reach, -0.1f, 1.1f);
            Vector2 at = Vector2.LerpUnclamped(FarRest, Vector2.Lerp(FarRest, heap, 0.6f), reach);
            HandArt.Pose pose = reach > 0.5f ? HandArt.Pose.Pinch : HandArt.Pose.Rest;
            if (v.Wag > 0f)
            {
                pose = HandArt.Pose.PointUp;
                at += new Vector2(Mathf.Sin(time * 22f) * 3f * v.Wag, -4f * v.Wag);
            }
            if (v.Slam > 0f)
            {
                pose = HandArt.Pose.Palm;
                at += new Vector2(0f, 8f * v.Slam);
            }
            t = new Hand(pose, at);

            // His other hand, at the tablet while a price is fresh, else resting (drumming when impatient).
            Vector2 rest = NearRest + (v.Drum ? new Vector2(0f, Mathf.Abs(Mathf.Sin(time * 14f)) * -2f) : Vector2.zero);
            bool writing = !string.IsNullOrEmpty(v.Said) && v.SaidT < 0.7f;
            sc = writing
                ? new Hand(HandArt.Pose.Pinch, new Vector2(Tablet.x + 16 + Mathf.Sin(v.SaidT * 30f) * 4f, Tablet.y + Tablet.height - 20))
                : new Hand(HandArt.Pose.RestLeft, rest);

            // Yours: away below, unless there is something for it to do.
            yr = new Hand(HandArt.Pose.RestUp, Away, false);
            if (v.Point >= 0f)
            {
                float up = Mathf.Clamp01(v.Point / 0.3f) * Mathf.Clamp01((1.6f - v.Point) / 0.3f);
                yr = new Hand(HandArt.Pose.PointUp, Vector2.Lerp(Away, (Vector2)Cloth.center + new Vector2(10f, 20f), up), up > 0.02f);
            }
            if (v.Flights != null)
            {
                foreach (Flight f in v.Flights)
                {
                    if (!f.Gold || f.T < 0f || f.T > 1f) continue;
                    yr = new Hand(HandArt.Pose.PinchLeft, Vector2.Lerp(f.From, f.To, f.T) + new Vector2(4f, 6f));
                    break;
                }
            }

            // The bargain struck: both palms meet over the counter, then the heap goes to whoever is paid.
            if (v.StrikeT >= 0f)
            {
                float come = Mathf.Clamp01(v.StrikeT / 0.42f), go = Mathf.Clamp01((v.StrikeT - 0.8f) / 0.5f);
                Vector2 meet = SlapAt;
                t = new Hand(HandArt.Pose.Palm, Vector2.Lerp(Vector2.Lerp(FarRest, meet + new Vector2(-6f, -4f), come), FarRest, go));
                yr = new Hand(HandArt.Pose.Palm, Vector2.Lerp(Vector2.Lerp(Away, meet + new Vector2(6f, 8f), come), Away, go), go < 0.98f);
                Vector2 to = (v.Selling ? PurseCoins(true) : FarRest) - new Vector2(HeapX, HeapY);
                float paid = Mathf.Clamp01((v.StrikeT - 1f) / 0.6f);
                hShift = to * paid;
                coins = 1f - paid;
                if (v.StrikeT < 98f) wShift = new Vector2(0f, 40f) * paid;
                wShow = v.StrikeT >= 98f ? 0f : 1f - paid;
            }

            // Drinking on it: a cup in each of the two nearest hands, raised and lowered.
            if (v.DrinkT >= 0f)
            {
                float lift = Mathf.Sin(Mathf.Clamp01(v.DrinkT / 1.6f) * Mathf.PI);
                t = new Hand(HandArt.Pose.CupUp, FarRest + new Vector2(20f, 10f - lift * 14f));
                yr = new Hand(HandArt.Pose.CupUp, PalmAt + new Vector2(30f, -lift * 14f));
            }

            // Parting without a bargain: the ware is taken back and the hands withdraw.
            if (v.Parting >= 0f)
            {
                float gone = Mathf.Clamp01(v.Parting / 0.6f);
                wShift = new Vector2(0f, -50f * gone);
                wShow = 1f - gone;
                hShift = new Vector2(0f, 60f * gone);
                coins = 1f - gone;
                t = new Hand(HandArt.Pose.Rest, Vector2.Lerp(t.At, FarRest + new Vector2(0f, -40f), gone), gone < 0.95f);
                sc = new Hand(HandArt.Pose.RestLeft, Vector2.Lerp(sc.At, NearRest + new Vector2(0f, -40f), gone), gone < 0.95f);
            }
        }
    }
}
