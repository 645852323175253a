namespace Law
{
    // The NPC-side driver of one enforcement encounter: a ladder of rungs, each with a deadline
    // taken from `LawTuning`. The caller owns the NPC's reactions; this owns only the ladder and
    // when a rung times out.
    //
    // Pure, clock-injected, no engine types: `Tick` takes the game time, never the wall clock.
    public struct Confrontation
    {
        public Offence Charge;      // the worst thing believed to be done
        public Rung Rung;           // Rung.None = nothing going on
        public Rung Opening;        // as opened, so the ladder steps on to it after the notice
        public bool Lawman;         // the NPC is the law at this site
        public bool HandsOff;       // the ladder may not go past arrest
        public float Began;
        public float Since;
        public float Until;         // game time at which the current rung expires
        public float ComplySince;   // when the suspect first played along; -1 = not yet
        public bool Watching;       // a non-enforcer called for help and is watching
        public bool Warned;         // the warning has been given

        public bool Active => Rung != Rung.None;

        public static Confrontation Begin(Offence charge, Rung opening, bool lawman, bool handsOff,
            float now, LawTuning t, bool noticeFirst = true)
        {
            // Opening is clamped before the first step. A notice times out onto Opening, so an
            // Opening at or below Notice would repeat the notice forever; it becomes Warn instead.
            var c = new Confrontation
            {
                Charge = charge,
                Opening = opening <= Rung.Notice ? Rung.Warn : opening,   // the ladder has no Notice base
                Lawman = lawman,
                HandsOff = handsOff,
                Began = now,
                ComplySince = -1f,
            };
            if (!lawman && c.Opening > Rung.Order)
                c.Opening = Rung.Order;   // an ordinary person has no power to go further

            // This is the same cap `Raise` applies, so a hands-off ladder never climbs to Attack
            // by timing out.
            if (handsOff && c.Opening > Rung.Arrest) c.Opening = Rung.Arrest;
            // With noticeFirst false, the encounter starts straight on the clamped opening rung.
            c.To(noticeFirst ? Rung.Notice : c.Opening, now, t);
            return c;
        }

        // How long a rung is allowed to run before it steps on. Any other rung has no deadline,
        // hence infinity.
        public static float Deadline(Rung rung, bool lawman, LawTuning t)
        {
            switch (rung)
            {
                case Rung.Notice:  return t.noticeTime;
                case Rung.Warn:    return t.warnTime;
                case Rung.Order:   return t.orderTime;
                case Rung.Threaten:return t.threatenTime;
                case Rung.Arrest:  return t.arrestTime;
                default:           return float.PositiveInfinity;
            }
        }

        public void To(Rung rung, float now, LawTuning t)
        {
            Rung = rung;
            Since = now;
            // Attack and None get an infinite deadline, so they never time out.
            Until = now + Deadline(rung, Lawman, t);
            // Every rung change restarts the compliance hold, so playing along must be held anew
            // on each rung.
            ComplySince = -1f;
        }

        // A worse offence seen mid-confrontation: the charge can only stay or get worse.
        public bool Raise(Offence charge, Rung atLeast, float now, LawTuning t)
        {
            Charge = Offences.Worse(Charge, charge);
            if (!Lawman && atLeast > Rung.Order) atLeast = Rung.Order;
            if (HandsOff && atLeast > Rung.Arrest) atLeast = Rung.Arrest;
            // The rung never steps down here, and a false return still leaves the charge raised.
            if (Rung >= atLeast) return false;
            To(atLeast, now, t);
            return true;
        }

        // Pause the ladder while the game is modal (a dialogue, a scene): a whole conversation
        // must not burn the warning and the order while the player reads.
        public void Shift(float seconds)
        {
            Since += seconds;
            Until += seconds;
            // ComplySince stays at -1 while unset; shifting it would turn that marker into a real
            // time.
            if (ComplySince >= 0f) ComplySince += seconds;
        }

        // Advance the encounter by what the suspect is doing now, and say how it turned.
        public CaseTurn Tick(float now, in Conduct c, LawTuning t)
        {
            if (Rung == Rung.None) return CaseTurn.None;

            // A real blow breaks the scene in every rung but `Attack`, where it IS the scene.
            if (c.Struck)
            {
                // Only a lawman free to fight answers a blow. Anyone else drops the encounter at
                // once.
                if (!Lawman || HandsOff)
                {
                    Rung = Rung.None;
                    return Lawman ? CaseTurn.GaveUp : CaseTurn.CallForHelp;
                }
                if (Rung != Rung.Attack) { To(Rung.Attack, now, t); return CaseTurn.Fight; }
                return CaseTurn.None;
            }

            if (Rung == Rung.Attack)
            {
                if (c.Yielded) { To(Rung.Arrest, now, t); return CaseTurn.Stepped; }
                if (c.Lost) { Rung = Rung.None; return CaseTurn.GaveUp; }
                return CaseTurn.None;              // the fight does not time out
            }

            if (c.Lost)
            {
                // Attack was handled above, so Escaped needs a lawman who had reached Arrest on a
                // charge of severity 1 or more.
                bool wasViolent = Rung >= Rung.Arrest && Offences.Severity(Charge) >= 1;
                Rung = Rung.None;
                return wasViolent && Lawman ? CaseTurn.Escaped : CaseTurn.GaveUp;
            }

            // A done deed, or a ladder already at arrest, cannot be settled by playing along.
            bool unmakable = Offences.Done(Charge) || Rung >= Rung.Arrest;

            // For such a case, or a violent one, yielding to a lawman is a cue, not the end: it
            // steps the rung up to arrest, and the suspect is taken once in reach.
            if (c.Yielded && Lawman && (unmakable || Offences.Violent(Charge)))
            {
                // The first yield steps to Arrest. Yielding again at Arrest waits until the
                // suspect is in reach.
                if (Rung != Rung.Arrest)
                {
                    To(Rung.Arrest, now, t);
                    return CaseTurn.Stepped;
                }
                if (c.InReach) { Rung = Rung.None; return CaseTurn.Taken; }
                return CaseTurn.None;
            }

            // A place offence relaxes to a long `Order` when the suspect yields to a lawman.
            if (c.Yielded && Lawman && !unmakable && Offences.OfPlace(Charge) && Rung != Rung.Order)
            {
                To(Rung.Order, now, t);
                // `To` set Until from orderTime, and this triples it: 6 s becomes 18 s. The Rung
                // != Order guard keeps a continued yield from pushing the deadline on every tick.
                Until = now + t.orderTime * 3f;
                return CaseTurn.Stepped;
            }

            // A lawman reaching a suspect who submits or yields at arrest takes him at once.
            if (Rung == Rung.Arrest && Lawman && c.InReach && (c.Submitting || c.Yielded))
            {
                Rung = Rung.None;
                return CaseTurn.Taken;
            }

            // Flight from arrest on a real charge turns into a fight.
            if (c.Fleeing && Rung == Rung.Arrest && Offences.Severity(Charge) >= 1 && !HandsOff)
            {
                To(Rung.Attack, now, t);
                return CaseTurn.Fight;
            }

            // Playing along resolves the case only after it has been held for `complyHold`, and
            // the hold restarts if it breaks. A lawman never lets an unmakable case resolve this way.
            bool held = (c.Complying || (c.Yielded && !unmakable && !Offences.OfPlace(Charge)))
                && (!unmakable || !Lawman);
            // Yielding counts only on a settleable charge that is not of place; on a place offence
            // only Complying holds.
            if (held)
            {
                if (ComplySince < 0f) ComplySince = now;
                // With complyHold 1 and compliance first seen at 10, the case resolves on the
                // first tick at 11 or later.
                if (now - ComplySince >= t.complyHold)
                {
                    Rung = Rung.None;
                    return CaseTurn.Resolved;
                }
            }
            else
            {
                ComplySince = -1f;
            }

            // Deadlines are checked after the hold, so a hold completing on the expiring tick
            // still resolves.
            if (now < Until) return CaseTurn.None;

            switch (Rung)
            {
                case Rung.Notice:
                    if (!Lawman && Watching)
                    {
                        Rung = Rung.None;   // the watcher gives up watching
                        return CaseTurn.GaveUp;
                    }
                    // Begin keeps Opening above Notice, so this always moves the ladder on.
                    To(Opening, now, t);
                    return CaseTurn.Stepped;
                case Rung.Warn:
                    To(Rung.Order, now, t);
                    return CaseTurn.Stepped;
                case Rung.Order:
                    if (!Lawman)
                    {
                        // An ordinary person does not act: they put out a call and watch.
                        To(Rung.Notice, now, t);
                        // Notice is reused as the watching rung, and the noticeTime deadline set
                        // by `To` is replaced by watchTime. When it runs out with Watching set,
                        // the case ends instead of climbing again.
                        Until = now + t.watchTime;
                        Watching = true;
                        return CaseTurn.CallForHelp;
                    }
                    To(Rung.Threaten, now, t);
                    return CaseTurn.Stepped;
                case Rung.Threaten:
                    To(Rung.Arrest, now, t);
                    return CaseTurn.Stepped;
                case Rung.Arrest:
                    // An arrest that runs out is given up on a petty charge and fought otherwise.
                    Rung = Rung.None;
                    // Rung is cleared first so a give-up leaves the case ended; the fight path
                    // sets it again through `To`.
                    if (Offences.Severity(Charge) == 0 || HandsOff) return CaseTurn.GaveUp;
                    To(Rung.Attack, now, t);
                    return CaseTurn.Fight;
                default:
                    return CaseTurn.None;
            }
        }
    }
}
