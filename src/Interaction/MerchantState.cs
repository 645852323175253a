using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;
using Saving;
using Storage;
using UnityEngine;
using World;

namespace Interaction
{
    /// <summary>The shared state behind a merchant's shop window: the stock and the coin it has to spend in buying.</summary>
    public sealed class MerchantState
    {
        public const int Slots = 30;
        private const int MostDays = 7;

        /// <summary>Which calendar the shelves replenish by — a hook rather than the live world clock. Null falls back to the world clock.</summary>
        public static Func<int> Days;

        /// <summary>Whether the world makes a ware. Null means a ware is made while its item or prefab exists.</summary>
        public static Func<MerchantWare, bool> Makes;

        /// <summary>The catalog the stocks draw their refills from. Null means the world's own catalog (<see cref="MerchantCatalog.Shared"/>).</summary>
        public static IStoreCatalog Goods;

        /// <summary>
        /// One state per key, compared ordinally, shared by every link to that shop.
        /// </summary>
        private static readonly Dictionary<string, MerchantState> All = new(StringComparer.Ordinal);

        /// <summary>
        /// Clears the statics at startup, so a play session without a domain reload doesn't inherit
        /// shops or hooks.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            All.Clear();
            Days = null;
            Makes = null;
            Goods = null;
        }

        public readonly string Key;
        public readonly StorageModel Stock;
        public MerchantKind Kind { get; private set; }
        public int Day = -1;

        public static IEnumerable<MerchantState> Known => All.Values;

        public static void Clear()
        {
            All.Clear();
        }

        /// <summary>The merchant's cash, topped up to its refill line as days pass (<see cref="Restock"/>).</summary>
        public int Purse
        {
            get => _purse;
            // The purse never goes below 0. Only a real change counts toward Version.
            set { value = Math.Max(0, value); if (value != _purse) { _purse = value; _purseChanges++; } }
        }
        private int _purse;
        private int _purseChanges;

        /// <summary>Changes whenever the stock or the purse does.</summary>
        public int Version => Stock.Version * 7919 + _purseChanges;

        private MerchantState(string key, MerchantKind kind) { Key = key; Kind = kind; Stock = new StorageModel(Slots, 0f, Goods ?? MerchantCatalog.Shared) { Title = kind.En }; }

        public static MerchantState Of(string key, MerchantKind kind)
        {
            if (string.IsNullOrEmpty(key) || kind == null) return null;
            // An existing state is reused only for the same kind id, taking on the newer kind
            // object. A different kind replaces it with a fresh state.
            if (All.TryGetValue(key, out var existing) && existing.Kind.Id == kind.Id)
            {
                existing.Kind = kind;
                return existing;
            }

            MerchantState fresh = new(key, kind);
            // Only the authority fills the stock, purse and day. Elsewhere a new state starts
            // empty with Day -1.
            if (Net.Authority.Decides)
            {
                foreach (var ware in kind.Wares)
                {
                    if (Available(ware)) fresh.Stock.Fill(ware.Id, ware.Stock, default);
                }

                fresh.Purse = kind.Purse;
                fresh.Day = Today;
            }
            All[key] = fresh;
            return fresh;
        }

        public static int Today => Days != null ? Days() : WorldClock.Instance != null ? WorldClock.Instance.Day : 0;

        /// <summary>Whether the world still makes a ware: its prefab or item must exist, unless <see cref="Makes"/> decides.</summary>
        private static bool Available(MerchantWare ware)
        {
            if (Makes != null) return Makes(ware);
            return ware.Thing ? Saving.Content.Prefab(ware.Id) != null : KeyItems.Item(ware.Id, ItemTag.None) != null;
        }

        /// <summary>Refreshes the shops to the calendar's day: a day gone since last time brings one refresh for each, up to a week. A day that goes backwards leaves the shelves alone.</summary>
        public void Restock()
        {
            if (!Net.Authority.Decides) return;
            int now = Today;
            // On the first restock, or when the day has gone backwards, the day is only recorded
            // and nothing refills.
            if (Day < 0 || now < Day)
            {
                Day = now;
                return;
            }

            // Ten days away still brings only 7 refreshes.
            int days = Math.Min(MostDays, now - Day);
            Day = now;
            for (int d = 0; d < days; d++) OneDay();
        }

        private void OneDay()
        {
            foreach (var ware in Kind.Wares)
            {
                int held = MerchantBook.Held(Stock, ware.Id);
                // Each day refills at most PerDay and never past the ware's Stock line.
                if (held < ware.Stock && Available(ware)) Stock.Fill(ware.Id, Math.Min(ware.PerDay, ware.Stock - held), default);
            }

            for (int i = 0; i < Stock.Count; i++)
            {
                var held = Stock[i];
                if (held.Count <= 0) continue;
                var ware = Kind.Ware(held.Id);
                // A held item that isn't a ware has a target of 0, so all of it is excess. The
                // excess counts the whole stock, but each slot loses at most its own count and the
                // kind's outflow.
                int inflow = ware != null ? ware.Stock : 0;
                int excess = MerchantBook.Held(Stock, held.Id) - inflow;
                if (excess <= 0) continue;
                Stock.Take(i, Math.Min(held.Count, Math.Min(excess, Kind.Outflow(held.Id, excess))), null, out _);
            }

            // A purse below its line gains at least 1 a day. PurseMax caps it only when above 0.
            if (Purse < Kind.Purse) Purse = Math.Min(Kind.Purse, Purse + Math.Max(1, Kind.Refill));
            if (Kind.PurseMax > 0 && Purse > Kind.PurseMax) Purse = Kind.PurseMax;
        }

        public JObject Capture()
        {
            return new JObject
            {
                ["kind"] = Kind.Id,
                ["purse"] = Purse,
                ["day"] = Day,
                ["stock"] = Stock.Snapshot(),
            };
        }

        public static void Restore(string key, JToken data)
        {
            if (string.IsNullOrEmpty(key) || data is not JObject saved) return;
            // The kind is found from the saved id and the key's place. An unknown kind drops the
            // saved shop.
            MerchantKind kind = MerchantBook.KindAt((string)saved["kind"], MerchantBook.PlaceOfKey(key));
            if (kind == null) return;

            MerchantState state = new(key, kind);
            state.Stock.Restore(saved["stock"]);
            // A missing purse falls back to the kind's. A missing day is -1, so the next Restock
            // only records the day.
            state.Purse = (int?)saved["purse"] ?? kind.Purse;
            state.Day = (int?)saved["day"] ?? -1;
            All[key] = state;
        }
    }

    /// <summary>Saving's merchant section: every shop the playthrough has met, as the shelves stand.</summary>
    public sealed class MerchantsSection : IStoreSection
    {
        public const string Section = "merchants";
        public string Key => Section;

        public JToken Capture()
        {
            // Only the authority writes shops. Elsewhere this section saves nothing.
            if (!Net.Authority.Decides) return null;
            var list = new JObject();
            foreach (var state in MerchantState.Known) list[state.Key] = state.Capture();
            return list;
        }

        public void Restore(JToken data, int phase)
        {
            // Shops restore only in phase 0.
            if (phase != 0 || data is not JObject states) return;
            foreach (var pair in states) MerchantState.Restore(pair.Key, pair.Value);
        }
    }
}
