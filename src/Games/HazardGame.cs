using Core;
using UI.Pixel;
using UnityEngine;
using Net;
using Net.Tables;
using Net.Wire;

namespace Games {
/// <summary>Hazard at a three-seat table. The caster stakes and another purse covers it, then he throws two dice
/// until a figure is a MAIN (<see cref="Hazard.IsMain"/>); after that he throws for a CHANCE and on, until he nicks
/// and takes the pot, or throws out and the setter takes it and the dice pass on. When nobody covers the stake,
/// the dice pass to the next in turn.</summary>
public sealed class HazardGame : DiceGame {
    private enum Phase { Stake, Offer, Aim, Rolling, Read, Paying, Over }
    private Phase _phase;
    private float _phaseT;
    private int _caster, _setter, _stake, _main, _chance;
    private float _mainGlow, _chanceGlow;
    private bool _awaitStake;
    /// <summary>
    /// -1 means no purse has been asked to cover yet; Offered picks the first one when it sees
    /// this.
    /// </summary>
    private int _asked = -1;
    private readonly System.Func<int> _aiStake, _aiNpcStake, _aiCover;

    private static string[] Seats(string[] opponents) {
        string[] s = { "You", "Matej", "Ondrej" };
        // Only seats 1 and 2 take opponent names, so a longer list is cut and a null or short one
        // keeps the defaults.
        for (int i = 0; opponents != null && i < opponents.Length && i < 2; i++) s[i + 1] = opponents[i];
        return s;
    }

    /// <summary>
    /// You and up to two opponents by name (a networked table takes its seats from the setup);
    /// the house pair for whoever brings no dice, and the pairs the others throw.
    /// </summary>
    public HazardGame(string[] opponents, int seed, Die[] house = null, Die[] theirs = null, TableSeating seating = null)
        : base(320, 200, seating?.Setup?.Names ?? Seats(opponents), seed, house, theirs, seating) {
        _aiStake = StakeChoice;
        _aiNpcStake = NpcStakeChoice;
        _aiCover = CoverChoice;
        _stake = 4;
        // As after a settled pot: the first round starts on the first frame the dice are chosen.
        To(Phase.Paying); _phaseT = 2;
    }

    protected override Vector2 SeatAt(int seat) {
        switch (View(seat)) { case 0: return new Vector2(160, 182); case 1: return new Vector2(40, 110); default: return new Vector2(280, 110); }
    }
    protected override Vector2 PotAt => new Vector2(160, 146);
    /// <summary>Where each seat's pair lies in the hand: beside the pot for you, on the table's edge before the others.</summary>
    protected override Vector2 HandAt(int seat) {
        switch (View(seat)) { case 0: return new Vector2(206, 166); case 1: return new Vector2(72, 100); default: return new Vector2(248, 100); }
    }
    protected override Vector2 BubbleAt(int seat, out bool tailDown) {
        tailDown = true;
        switch (View(seat)) { case 0: return new Vector2(160, 150); case 1: return new Vector2(46, 66); default: return new Vector2(274, 66); }
    }
    private void To(Phase phase) { _phase = phase; _phaseT = 0; }

    private string Who(int seat) => IsLocal(seat) ? "You" : Names[seat];

    /// <summary>
    /// A human caster is capped by Most, a computer caster by NpcCap. A cover of 1 is legal only
    /// while the asked purse holds the whole stake; 0 is a pass.
    /// </summary>
    protected override bool Legal(int seat, DecisionKind kind, int value) =>
        kind == DecisionKind.Stake ? seat == _caster && value >= 1 && value <= (IsHuman(seat) ? Most(seat) : NpcCap(seat))
        : kind == DecisionKind.Cover ? seat == _asked && (value == 0 || (value == 1 && Coins[seat] >= _stake))
        : base.Legal(seat, kind, value);

    protected override void Play(float dt, in GameInput input) {
        Rolls(dt);
        // While a choice is open, the phase timer and the glows stand still.
        if (Choosing(dt, input)) return;
        _phaseT += dt;
        _mainGlow = Mathf.MoveTowards(_mainGlow, 0, dt * 1.5f);
        _chanceGlow = Mathf.MoveTowards(_chanceGlow, 0, dt * 1.5f);
        switch (_phase) {
            case Phase.Stake: Staking(input); break;
            case Phase.Offer: Offered(input); break;
            case Phase.Aim:
                // Again sets the timer to -0.6, so the hand stays in the tray for that pause
                // before aiming starts.
                if (_phaseT >= 0) InTray = false;   // the caster's hand comes back for the throw
                if (_phaseT >= 0 && Aim(dt, input, _caster)) To(Phase.Rolling);
                break;
            case Phase.Rolling: if (Landed && _phaseT > 0.3f) To(Phase.Read); break;
            case Phase.Read: if (_phaseT > 0.35f) Judge(); break;
            // This waits 1.6 s and for the coin movement to finish before the next round starts.
            case Phase.Paying: if (_phaseT > 1.6f && !Paying) Round(); break;
            case Phase.Over:
                Finished = true;
                if (Heard) Hints.Add((input.ConfirmKey ?? ConfirmKey, "Leave"));
                if (input.Confirm || input.Back) Done = true;
                break;
        }
    }

    // How much the caster may put up: not more than he has, and never more than a covering purse can match.
    private int Most(int caster) {
        // With no computer purse to stand it, the deepest other purse is the limit. For example,
        // caster 12, richest computer 7: min(20, 12, 7) = 7. The floor of 1 holds even for an
        // empty caster.
        int rich = Richest(caster), match = rich >= 0 ? Coins[rich] : MostCover(caster);
        return Mathf.Max(1, Mathf.Min(20, Mathf.Min(Coins[caster], match)));
    }
    private int MostCover(int caster) {
        int best = 0;
        for (int i = 0; i < Names.Length; i++) if (i != caster) best = Mathf.Max(best, Coins[i]);
        return best;
    }

    private int StakeChoice() => IsHuman(_caster) ? Mathf.Clamp(4, 1, Most(_caster)) : NpcStake(_caster);
    private int NpcStakeChoice() => NpcStake(_caster);
    private int CoverChoice() => Coins[_asked] >= _stake ? 1 : 0;   // the offeree's judgement, on the purse

    // The caster picks a stake the purse he asks can answer; his own purse caps it too.
    private void Staking(in GameInput input) {
        int caster = _caster;
        if (IsLocal(caster)) {
            _stake = Mathf.Clamp(_stake, 1, Most(caster));
            // This stakes 4, or 8 one time in five.
            if (Autopilot) { if (_phaseT > 0.6f) Act(caster, DecisionKind.Stake, 1 + (Rules.Next(5) == 0 ? 4 : 0) + 3); }
            else {
                if (input.Left) _stake = Mathf.Max(1, _stake - 1);
                if (input.Right) _stake = Mathf.Min(Most(caster), _stake + 1);
                Hints.Add((Controls.SideCap, "Stake")); Hints.Add((input.ConfirmKey ?? ConfirmKey, "Throw")); Hints.Add((Controls.BackCap, "Leave"));
                if (input.Back) { Done = true; return; }
                if (input.Confirm) Act(caster, DecisionKind.Stake, _stake);
            }
        }
        // This runs for every seat, local or not, and the stake is applied only once the decision
        // has arrived.
        if (Decide(caster, DecisionKind.Stake, _aiStake, out int stake)) Stake(caster, stake);
    }

    // The richest other computer purse stands the stake, the caster puts up as much, and he throws on the spot.
    private void Stake(int caster, int stake) {
        _setter = Richest(caster);
        // Without a computer purse, the stake goes to the offer, and the asked seat is reset so
        // Offered chooses it afresh.
        if (_setter < 0) { Staked(stake); _asked = -1; To(Phase.Offer); return; }  // no such purse: the stake is offered
        _stake = stake;
        // Both stakes go into the pot (-1), which Settle later pays out whole.
        Pay(caster, -1, stake); Pay(_setter, -1, stake);
        Say(_setter, stake > 6 ? "Bold. Covered." : "Covered.", 2.6f);
        Ready(); To(Phase.Aim);
    }
    private int Richest(int besides) {
        int best = -1;
        // On equal purses the lower seat keeps it, because the comparison is strict.
        for (int i = 0; i < Names.Length; i++) if (i != besides && !IsHuman(i) && (best < 0 || Coins[i] > Coins[best])) best = i;
        return best;
    }

    // The caster puts his stake to a human opponent first, else to the next seat; the third may take it over.
    private int Offeree(int caster) { for (int i = 0; i < Names.Length; i++) if (i != caster && IsHuman(i)) return i; return Next(caster); }
    /// <summary>
    /// Where no third seat exists, this returns the offered seat itself.
    /// </summary>
    private int Third(int caster, int offered) { for (int i = 0; i < Names.Length; i++) if (i != caster && i != offered) return i; return offered; }
    private int NpcStake(int caster) => Mathf.Clamp(2 + Rules.Next(7), 1, NpcCap(caster));
    private int NpcCap(int caster) {
        int to = Offeree(caster), passed = Third(caster, to);
        // An offeree with an empty purse sets no limit here; only the caster's purse does.
        int cap = Mathf.Min(Coins[caster], Coins[to] > 0 ? Coins[to] : 99);
        // A human third purse does not cap a computer's stake.
        return passed == to || IsHuman(passed) ? cap : Mathf.Min(cap, Coins[passed]);
    }
    private void Staked(int stake) { _stake = stake; Say(_caster, $"{_stake} groschen on the bones.", 2.6f); }

    // The offered stake is covered, passed on to the third purse, or nobody covers it.
    private void Offered(in GameInput input) {
        // This holds until the computer caster's stake decision arrives. Resetting the timer
        // restarts the 0.4 s pause after his words.
        if (_awaitStake) { if (Decide(_caster, DecisionKind.Stake, _aiNpcStake, out int p)) { _awaitStake = false; Staked(p); _phaseT = 0; } else return; }
        if (_phaseT < 0.4f) return;
        if (_asked < 0) _asked = Offeree(_caster);
        int asked = _asked;
        if (IsLocal(asked)) {
            Hints.Add((input.ConfirmKey ?? ConfirmKey, $"Cover {_stake}g")); Hints.Add((input.AltKey ?? AltKey, "Pass"));
            // Confirm does nothing while the purse is short of the stake.
            bool cover = input.Confirm && Coins[asked] >= _stake, hand = input.Alt || input.Back;
            if (Autopilot && _phaseT > 1f) { cover = Coins[asked] >= _stake; hand = !cover; }
            if (cover) Act(asked, DecisionKind.Cover, 1);
            else if (hand) Act(asked, DecisionKind.Cover, 0);
        }
        if (!Decide(asked, DecisionKind.Cover, _aiCover, out int cov)) return;
        if (cov != 0) { Covered(asked); return; }
        int o = Offeree(_caster), third = Third(_caster, o);
        // Only a pass by the first offeree reaches the third; a pass by the third ends in
        // NobodyCovers.
        if (asked == o && third != o) {                              // passed from the first of them
            // A computer third that cannot match the stake falls through to nobody covering.
            if (!IsHuman(third) && Coins[third] >= _stake) { Say(third, "I'll take it.", 2.6f); Covered(third); return; }
            if (IsHuman(third)) { _asked = third; _phaseT = 0; return; }   // hand it to the third of them
        }
        NobodyCovers();
    }

    private void Covered(int setter) {
        _setter = setter; _asked = -1;
        Pay(_caster, -1, _stake); Pay(setter, -1, _stake);
        Ready(); To(Phase.Aim);
    }

    // The stake is never covered, and the dice pass to the next in turn.
    private void NobodyCovers() {
        _asked = -1;
        Say(_caster, IsHuman(_caster) ? null : "Nobody? Then the bones pass.", 2f);
        Announce("Nobody covers", PixelUI.PaperLight, 1.2f);
        // This goes through Paying so the next round starts after the same pause as a settled pot.
        _caster = Next(_caster); To(Phase.Paying);
    }

    private void Judge() {
        int total = Total;
        string who = Who(_caster);
        // Until a main is set, every throw that isn't a main is simply thrown again.
        if (_main == 0) {
            if (Hazard.IsMain(total)) {
                _main = total; _mainGlow = 1;
                Announce($"Main {total}", GameArt.GoldLight, 1.1f);
            } else Announce($"{total} - no main", PixelUI.PaperLight, 1);
            Again(); return;
        }
        // The first throw after the main is judged by First, and once a chance stands, every throw
        // after it is judged by Later.
        Hazard.Result r = _chance == 0 ? Hazard.First(_main, total) : Hazard.Later(_main, _chance, total);
        switch (r) {
            case Hazard.Result.Chance:
                _chance = total; _chanceGlow = 1;
                Announce($"Chance {total}", GameArt.GoldLight, 1.1f);
                Again(); break;
            case Hazard.Result.Again:
                Announce(total.ToString(), PixelUI.PaperLight, .8f);
                Again(); break;
            case Hazard.Result.Nick:
                Announce(IsLocal(_caster) ? "Nicked! You win" : $"{who} nicks it", IsLocal(_caster) ? GameArt.Gold : PixelUI.BloodLight, 1.8f);
                Settle(_caster); break;
            default:                                            // out, or crabs: the caster loses
                Announce(r == Hazard.Result.Crabs ? "Crabs!" : "Out!",
                    IsLocal(_caster) ? PixelUI.BloodLight : GameArt.Gold, 1.6f);
                if (!IsHuman(_caster)) Say(_caster, Fx.Next(2) == 0 ? "Curse these bones." : "Bah!", 2.6f);
                Settle(_setter); break;
        }
    }

    private void Again() { Ready(); To(Phase.Aim); _phaseT = -0.6f; }

    // The loser has covered the stake already; the winner collects the pot, and the dice pass unless the caster won.
    private void Settle(int winner) {
        Pay(-1, winner, Pot);
        if (IsLocal(winner)) Win();
        if (!IsHuman(winner) && winner != _caster) Say(winner, "Mine, I think.", 2.6f);
        else if (!IsHuman(winner)) Say(winner, Fx.Next(2) == 0 ? "Ha! The bones love me." : "Pay up, friends.", 2.6f);
        // A winning caster keeps the dice.
        if (winner != _caster) _caster = Next(_caster);
        To(Phase.Paying);
    }

    private static void Win() => Achievements.Unlock("LUCK_OF_THE_DICE");

    private void Round() {
        _main = _chance = 0; _setter = _asked = -1;
        InTray = false;
        RoundStarts();
        // A suspected game ends before any purse is checked.
        if (Suspected()) { To(Phase.Over); return; }
        // Human purses are checked first, so an empty human purse is the one announced.
        for (int i = 0; i < Names.Length; i++) if (IsHuman(i) && Coins[i] <= 0) {
            Announce(IsLocal(i) ? "Your purse is empty" : Names[i] + " is broke", PixelUI.BloodLight, 2.5f);
            To(Phase.Over); return;
        }
        for (int i = 0; i < Names.Length; i++) if (!IsHuman(i) && Coins[i] <= 0) {
            Say(i, "That's me cleaned out.", 2.6f);
            Announce(Names[i] + " is broke", GameArt.Gold, 2.5f);
            To(Phase.Over); return;
        }
        if (IsHuman(_caster)) To(Phase.Stake);
        else {
            // If the computer stake is not decided yet, Offered waits for it through _awaitStake.
            _awaitStake = !Decide(_caster, DecisionKind.Stake, _aiNpcStake, out int p);
            if (!_awaitStake) Staked(p);
            To(Phase.Offer);
        }
    }

    /// <summary>
    /// The caster fits two bits (seats 0-3). ReadRound must read the fields in this same order.
    /// </summary>
    protected override void WriteRound(BitWriter w) { base.WriteRound(w); w.Bits((uint)_caster, 2); w.VarS(_stake); }
    protected override void ReadRound(ref BitReader r) {
        base.ReadRound(ref r);
        _caster = SeatOf((int)r.Bits(2), false);
        _stake = r.VarS();
        _main = _chance = 0; _setter = _asked = -1;
        _awaitStake = false;
        // A timer of 2 is already past the 1.6 s wait, so Round runs as soon as the paying ends.
        To(Phase.Paying); _phaseT = 2;
    }

    protected override void Draw(PixelPaint p) {
        DrawChoosing(p);
        GameArt.Slate(p, 6, 6, "Main", _main > 0 ? _main.ToString() : "-", _mainGlow);
        GameArt.Slate(p, TableW - 46, 6, "Chance", _chance > 0 ? _chance.ToString() : "-", _chanceGlow);
        DrawDice(p, _caster);
        if (_phase == Phase.Stake && !Autopilot && IsLocal(_caster)) {
            string s = $"Stake  < {_stake}g >";
            GameArt.Said(p, s, PixelArt.Caps, TableW / 2 - PixelText.Width(s, PixelArt.Caps) / 2, 160, GameArt.GoldLight);
        }
        if (_phase == Phase.Aim && IsLocal(_caster)) Meter(p);
    }
}
}
