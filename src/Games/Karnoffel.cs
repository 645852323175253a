using System;
using System.Collections.Generic;
using Core;

namespace Games {
/// <summary>A card of the 48-card deck: four suits of twelve ranks.</summary>
public readonly struct Card {
    public readonly Suit Suit;
    public readonly Rank Rank;
    public Card(Suit suit, Rank rank) { Suit = suit; Rank = rank; }

    /// <summary>For the wire: the suit in the high bits, the rank in the low four.</summary>
    public int Code => (int)Suit * 16 + (int)Rank;
    public static bool OfCode(int code, out Card card) {
        int suit = code >> 4, rank = code & 15;
        // A negative or out-of-range code yields the default card and false.
        card = code >= 0 && suit <= 3 && rank <= 11 ? new Card((Suit)suit, (Rank)rank) : default;
        return code >= 0 && suit <= 3 && rank <= 11;
    }
    public override string ToString() => Karnoffel.Named(Rank) + " of " + Suit;
}

/// <summary>Karnoffel: four seats, fixed partners (0+2 against 1+3), five cards a hand, three tricks win.
/// Only the chosen suit carries power.</summary>
public static class Karnoffel {
    /// <summary>What a card of the chosen suit is worth in a trick. From Crowns (the Emperor) up the cards are crowned; the trump seven is the Wild card, the Devil.</summary>
    public enum Power { None, Five, Four, Three, Emperor, Pope, Devil, Karnoffel, Crowns = Emperor, Wild = Devil }

    public const int Seats = 4, HandSize = 5, ToWin = 3;

    public static string Named(Rank rank) => rank switch {
        Rank.King => "King", Rank.Ober => "Ober", Rank.Unter => "Unter", Rank.Banner => "Banner",
        _ => ((int)rank + 2).ToString(),
    };

    /// <summary>The 48-card deck, twelve ranks in each of four suits.</summary>
    public static List<Card> Pack() {
        var pack = new List<Card>(48);
        for (int s = 0; s < 4; s++) for (int r = 0; r < 12; r++) pack.Add(new Card((Suit)s, (Rank)r));
        return pack;
    }

    public static void Shuffle(List<Card> pack, System.Random random) {
        // This shuffles in place with the caller's Random, so the same seed gives the same order.
        for (int i = pack.Count - 1; i > 0; i--) { int j = random.Next(i + 1); (pack[i], pack[j]) = (pack[j], pack[i]); }
    }

    /// <summary>What a card is worth in a trick. Only the chosen suit carries power.</summary>
    public static Power PowerOf(Card card, Suit chosen, bool leads) {
        if (card.Suit != chosen) return Power.None;
        switch (card.Rank) {
            case Rank.Unter: return Power.Karnoffel;                       // above every card
            case Rank.Seven: return leads ? Power.Devil : Power.None;      // the Devil, led only - beaten by the Karnoffel alone
            case Rank.Six: return Power.Pope;
            case Rank.Two: return Power.Emperor;
            case Rank.Three: return Power.Three;
            case Rank.Four: return Power.Four;
            case Rank.Five: return Power.Five;
            default: return Power.None;
        }
    }

    /// <summary>The title of a card of the chosen suit, or null.</summary>
    public static string Title(Card card, Suit chosen) {
        if (card.Suit != chosen) return null;
        return card.Rank switch {
            Rank.Unter => "The Karnoffel - beats every card",
            Rank.Seven => "The Devil - led, beaten only by the Karnoffel",
            Rank.Six => "The Pope",
            Rank.Two => "The Emperor",
            Rank.Three => "Beats all but higher trumps and Kings",
            Rank.Four => "Beats all but higher trumps, Kings, Obers",
            Rank.Five => "Beats all but trumps, Kings, Obers, Unters",
            _ => null,
        };
    }

    // A King in the trick stops every small trump, an Ober the Four and Five, an Unter the Five.
    private static bool Blocked(Power power, List<Card> trick) {
        foreach (var card in trick) {
            if (card.Rank == Rank.King) return true;
            // In Power, Five < Four < Three, so "<= Four" covers both the Four and the Five.
            if (card.Rank == Rank.Ober && power <= Power.Four) return true;
            if (card.Rank == Rank.Unter && power == Power.Five) return true;
        }
        return false;
    }

    /// <summary>Index of the card that wins a finished trick: the Emperor and above take it outright, then an
    /// unblocked small trump, else the highest card of the led suit.</summary>
    public static int Winner(List<Card> trick, Suit chosen) {
        int best = -1;
        Power bestPower = Power.None;
        for (int i = 0; i < trick.Count; i++) {
            // The Seven counts as the Devil only at index 0, the led card.
            Power power = PowerOf(trick[i], chosen, i == 0);
            if (power >= Power.Emperor && power > bestPower) { best = i; bestPower = power; }
        }
        if (best >= 0) return best;
        for (int i = 0; i < trick.Count; i++) {
            Power power = PowerOf(trick[i], chosen, i == 0);
            // By the enum order, Five..Three are the small trumps, and the Three beats the Four
            // and the Five when none is blocked.
            if (power >= Power.Five && power <= Power.Three && power > bestPower && !Blocked(power, trick)) { best = i; bestPower = power; }
        }
        if (best >= 0) return best;
        Suit led = trick[0].Suit;                                          // no trump: the led suit
        best = 0;
        // Off-suit cards never win here, and on equal ranks the earlier card keeps it.
        for (int i = 1; i < trick.Count; i++) if (trick[i].Suit == led && trick[i].Rank > trick[best].Rank) best = i;
        return best;
    }

    // You may not lead the Devil on the very first trick.
    public static bool CanPlay(Card card, Suit chosen, bool leading, int trickNumber) =>
        !leading || trickNumber != 0 || card.Suit != chosen || card.Rank != Rank.Seven;

    // How good a card is if played now; a card without power counts by its rank.
    public static int Strength(Card card, Suit chosen, bool leads) => PowerOf(card, chosen, leads) switch {
        Power.Karnoffel => 100,
        Power.Devil => 90,
        Power.Pope => 80,
        Power.Emperor => 70,
        Power.Three => 55,
        Power.Four => 50,
        Power.Five => 45,
        _ => (int)card.Rank + 2,
    };

    /// <summary>Index of the lowest face-up card.</summary>
    public static int Chooser(IList<Card> faceUp) {
        int best = 0;
        // Ties keep the first card, and an empty list gives 0.
        for (int i = 1; i < faceUp.Count; i++) if (faceUp[i].Rank < faceUp[best].Rank) best = i;
        return best;
    }

    /// <summary>The card a computer seat plays from its hand.</summary>
    public static int Choose(List<Card> hand, List<Card> trick, List<int> playedBy, int seat, Suit chosen, int trickNumber, int ourTricks, System.Random random) {
        bool leading = trick.Count == 0;
        int ducker = -1, sweeper = -1;
        for (int i = 0; i < hand.Count; i++) {
            if (!CanPlay(hand[i], chosen, leading, trickNumber)) continue;
            if (ducker < 0 || Strength(hand[i], chosen, leading) < Strength(hand[ducker], chosen, leading)) ducker = i;
            if (sweeper < 0 || Strength(hand[i], chosen, leading) > Strength(hand[sweeper], chosen, leading)) sweeper = i;
        }
        if (leading) {
            for (int i = 0; i < hand.Count; i++)
                if (CanPlay(hand[i], chosen, true, trickNumber) && PowerOf(hand[i], chosen, true) == Power.Devil) return i;
            // The strongest card goes out when one more trick wins, or 40% of the time when it is
            // the Emperor (70) or better.
            if (ourTricks >= ToWin - 1 || (Strength(hand[sweeper], chosen, true) >= 70 && random.NextDouble() < .4)) return sweeper;
            return ducker;
        }
        // playedBy gives the seat of each trick card, and the same parity means the same
        // partnership.
        if (playedBy[Winner(trick, chosen)] % 2 == seat % 2) return ducker;  // a teammate has it: never rob him
        int cheapest = -1;                                                   // otherwise the lowest card that really takes it
        for (int i = 0; i < hand.Count; i++) {
            // Each card is tried by adding it and taking it off again, so the trick is left as it
            // came.
            trick.Add(hand[i]);
            bool takes = Winner(trick, chosen) == trick.Count - 1;
            trick.RemoveAt(trick.Count - 1);
            if (takes && (cheapest < 0 || Strength(hand[i], chosen, false) < Strength(hand[cheapest], chosen, false))) cheapest = i;
        }
        return cheapest >= 0 ? cheapest : ducker;
    }

    /// <summary>What a seat says about the best trump in its hand.</summary>
    public static string Tell(List<Card> hand, Suit chosen) {
        Power best = Power.None;
        foreach (var card in hand) {
            // A held Seven is told as the Devil even though it has power only when led.
            Power p = card.Suit == chosen && card.Rank == Rank.Seven ? Power.Devil : PowerOf(card, chosen, false);
            if (p > best) best = p;
        }
        return best switch {
            Power.Karnoffel => "I hold the Karnoffel!",
            Power.Devil => "The Devil is with me.",
            Power.Pope => "I have the Pope.",
            Power.Emperor => "The Emperor's mine.",
            Power.Five or Power.Four or Power.Three => "A small trump, no more.",
            _ => "Nothing here. It's on you.",
        };
    }
}}
