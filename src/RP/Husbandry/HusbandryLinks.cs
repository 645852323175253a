using System;
using System.Collections.Generic;
using Net.Crafting;
using RP.Economy;
using RP.Items;

namespace RP.Husbandry
{
    /// <summary>The way to one care target: what can be done there, and the chores begun,
    /// finished and cancelled, here on the book or over the net.</summary>
    public interface ICareLink
    {
        CareView View { get; }
        void Refresh();
        void Begin(CareAction action, string item, Action<uint, float, string> done);
        void Finish(uint ticket, float elapsed, Action<string> done);
        void Cancel();
    }

    /// <summary>The way to the herdsman's counter: what he sells and buys, and the deals.</summary>
    public interface IHerdsmanLink
    {
        HusbandryWire.MarketView View { get; }
        void Refresh();
        void Buy(string kind, uint pen, Action<uint, string> done);
        void Sell(uint animal, Action<int, string> done);
    }

    /// <summary>What is dropped off a body of a kind at a stage.</summary>
    public interface IDropBook
    {
        bool Has(string kind, bool female, bool male, bool young, DropStage stage);
    }

    /// <summary>The world the husbandry server runs in: bags and purses, where the actors stand.</summary>
    public interface IHusbandryHost
    {
        IItemStore BagOf(ulong actor);
        IWallet WalletOf(ulong actor);
        IEnumerable<string> Carried(ulong actor);
        bool InReach(ulong actor, CareTarget target);
        bool AtFrame(ulong actor);
        double RttSeconds(ulong actor);
        string NameOf(ulong actor);
        bool AtHerdsman(ulong actor);
        uint PenAt(ulong actor);
    }
}

namespace RP.Husbandry
{
    /// <summary>One line of the herdsman's counter: a kind for sale, or an animal of yours and what he
    /// gives for it; Reason says why not.</summary>
    public sealed class LivestockLine
    {
        public string Kind;
        public uint Animal;
        public int Price;
        public string Reason;
        public uint Pen;
        public byte Condition;
        public bool Carrying;
        public bool Young;
    }
}
