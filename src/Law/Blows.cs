namespace Law
{
    // What a blow by the player meant, judged from facts the caller measured. Nothing here reads
    // a transform, an NPC, or the scene graph.
    public static class Blows
    {
        public static BlowVerdict Judge(in BlowFacts f, LawTuning t)
        {
            // Blows that are not judged, or that land during a war, get no ruling here.
            if (!f.Judged || f.AtWar) return BlowVerdict.Legacy;

            // He is the law here: any blow on him is assault.
            if (f.VictimEnforcing) return BlowVerdict.Assault;

            // Striking back at someone who started it is self-defence.
            if (f.VictimStarted && (!f.SharedEnemy || f.AlreadyFighting || f.DamageShare >= t.heavy))
                return BlowVerdict.SelfDefence;

            if (f.AlreadyFighting) return BlowVerdict.Legacy;
            // A blow on a shared enemy, or an unaimed one, may be a mistake. Standing accidents
            // decide it: 0 is an accident, 1 a warning, 2 or more assault.
            bool mine = f.SharedEnemy || !f.Aimed;
            // On a miss, an aimed blow is a warning first and assault once an accident stands. An
            // unaimed miss stays an accident while fewer than two stand.
            if (!f.Landed) return !mine ? (f.Accidents >= 1 ? BlowVerdict.Assault : BlowVerdict.Warning)
                : f.Accidents < 2 ? BlowVerdict.Accident : BlowVerdict.Warning;
            if (mine)
            {
                if (f.DamageShare >= t.heavy)
                    return f.SharedEnemy && f.Accidents == 0 ? BlowVerdict.Warning : BlowVerdict.Assault;
                return f.Accidents == 0 ? BlowVerdict.Accident
                     : f.Accidents == 1 ? BlowVerdict.Warning : BlowVerdict.Assault;
            }
            return BlowVerdict.Assault;                // an aimed blow that landed is never an accident
        }
    }
}
