using System.Collections;
using Modes.Rp;
using Net;
using Net.Items;
using Player;
using Storage;
using UnityEngine;

namespace Interaction
{
    /// <summary>
    /// The dead's own container: what a character carried is put into a sack on their body the moment they
    /// die, searched like any other container.
    /// </summary>
    public static class Remains
    {
        /// <summary>What one sack holds: sixteen slots and up to five hundred kilos.</summary>
        public const int Slots = 16;
        public const float MaxKg = 500f;

        /// <summary>The name of the object that holds the sack.</summary>
        const string Child = "Remains";

        public const float Lies = 600f; // How long a left body's sack lies, in seconds.

        /// <summary>Every death comes through the one event.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Removing first keeps a repeated boot from subscribing twice, which would make two
            // sacks per death.
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
        }

        /// <summary>The sack on a body, if it has one.</summary>
        public static Chest On(GameObject body)
        {
            var found = body != null ? body.transform.Find(Child) : null;
            return found != null ? found.GetComponent<Chest>() : null;
        }

        /// <summary>Removes the body's sack, counting the coin still in it as gone.</summary>
        public static void Baked(GameObject body)
        {
            var found = body != null ? body.transform.Find(Child) : null;
            if (found == null) return;
            if (found.TryGetComponent<Chest>(out var chest) && chest.Model != null)
                CoinBook.Gone("baked", TreasuryCoin.Total(chest.Model), body.GetComponent<Character>());
            Object.Destroy(found.gameObject);
        }

        /// <summary>A dead bandit.</summary>
        public static bool Forfeit(Character dead) =>
            dead && !dead.IsAlive && dead.faction == Core.Enums.Faction.Bandit;

        /// <summary>Strips what is left off a body's sack and keeps the sack lying where the body was - run
        /// when the level is left.</summary>
        public static void Left(Character body)
        {
            if (!body) return;
            var found = For(body);
            var strip = found ? found.GetComponent<Strip>() : null;
            // At most 24 stripping turns; it stops early once Off returns false. For runs before
            // Keep because it may first have to make the sack.
            for (var turn = 0; turn < 24 && strip && strip.Off(); turn++) { }
            Keep(body.gameObject);
        }

        /// <summary>Detaches the body's sack and lets it lie for <see cref="Lies"/> seconds.</summary>
        public static void Keep(GameObject body)
        {
            var found = body != null ? body.transform.Find(Child) : null;
            if (found == null) return;
            // SetParent keeps the world position by default, so the sack stays where the body lay.
            found.SetParent(null); // Off the body.
            // Stripping components come off, so a lying sack is not stripped further.
            foreach (var strip in found.GetComponents<Strip>()) Object.Destroy(strip);
            found.gameObject.AddComponent<RemainsLie>().Until = Time.time + Lies;
        }

        /// <summary>The sack of a dead character, made if it has none yet; none for the living or in
        /// battle.</summary>
        public static Chest For(Character who)
        {
            // In battle no sack is made.
            if (!who || who.IsAlive || ItemBake.Battle) return null;
            var chest = On(who.gameObject);
            return chest ? chest : Make(who);
        }

        /// <summary>The died event: the player and NPCs get a sack.</summary>
        static void Died(Damagable dead)
        {
            if (!dead || dead.Owner is not { } who || ItemBake.Battle) return;
            if (who is not PlayerMovement && !who.GetComponent<NpcBrain>()) return; // Anything else keeps nothing to loot.
            // A body gets at most one sack.
            if (On(who.gameObject)) return;
            Make(who);
        }

        static Chest Make(Character who)
        {
            var remains = new GameObject(Child) { hideFlags = HideFlags.DontSave };
            // Components added to an inactive object do not wake until it is activated, so they
            // see every field set below.
            remains.SetActive(false); // Stays inactive until it is set up.
            remains.transform.SetParent(who.transform, false);
            remains.transform.localPosition = Vector3.zero;
            var trigger = remains.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true; // Touchable where it lies, not blocking the body's own way.
            trigger.radius = 0.7f; // And a little beyond the body.
            var chest = remains.AddComponent<Chest>();
            chest.kind = ContainerKind.Sack;
            chest.slots = Slots;
            chest.maxKg = MaxKg;
            chest.title = "The dead";
            chest.owner = who;
            chest.prompt = "Search";
            chest.hasLock = false;
            // The sack is named by its body.
            chest.NameAs(KeyOf(who));
            remains.AddComponent<Strip>();
            remains.SetActive(true); // Its components wire up.
            // Only the deciding side fills the sack.
            if (Authority.Decides) Fill(who, chest.Model);
            return chest;
        }

        /// <summary>The sack's key: by the body's network id, or by where it lies if it has none.</summary>
        static Net.Wire.WorldKey KeyOf(Character who)
        {
            var id = Net.Replication.NetEntities.IdOf(who.gameObject);
            if (!id.IsNone) return Net.Wire.WorldKey.Of("remains:" + id.Value);
            var pos = who.transform.position;
            // Position in 1/32 units, for example (1.5, -2.03) gives "remains@48,-65".
            return Net.Wire.WorldKey.Of($"remains@{Mathf.RoundToInt(pos.x * 32)},{Mathf.RoundToInt(pos.y * 32)}");
        }

        static void Fill(Character who, Storage.StorageModel into)
        {
            var carried = CharacterInventory.Of(who);
            if (carried)
            {
                // Documents go in first.
                var byValue = new System.Collections.Generic.List<StackKey>(carried.Rows);
                // Items with a document sort first, since bool true compares above false.
                // List.Sort is unstable, so rows that tie may come in any order.
                byValue.Sort((a, b) => Letter(b).CompareTo(Letter(a)));
                foreach (var row in byValue)
                {
                    var held = carried.AmountOf(row);
                    if (held == 0 || !row.Item) continue;
                    var stack = BagRows.Stack(row, (int)held);
                    // Only what actually went in is removed from the carried items, and a negative
                    // result counts as none.
                    var gone = Mathf.Max(0, into.Put(stack.Id, stack.Tag, stack.Count));
                    if (gone > 0) carried.RemoveItem(row, (uint)gone);
                    // What would not fit is dropped beside the body.
                    var spill = DeathLoot.Overflow((int)held, gone);
                    // Spilled items leave the carried items only if they were really spawned.
                    if (spill > 0 && WorldItems.Spawn(row.Item, spill, Beside(who), default, row.Inst)) carried.RemoveItem(row, (uint)spill);
                    // The player's own things are not counted as newly made coin.
                    if (gone + spill > 0 && who is not PlayerMovement)
                        CoinBook.Made("loot", (gone + spill) * CoinBook.WorthOf(stack.Id));
                }
            }
            if (who.TryGetComponent<Pocket>(out var purse)) Purse(purse, into);
            // A body not yet looted gets its rolled belongings once.
            var key = CoinBook.PurseKeyOf(who);
            // Looted marks the key, so the rolled belongings come once per body.
            if (who is not PlayerMovement && RP.Economy.PurseBook.Shared.Carries(key))
            {
                // Coin is rolled only for a body without a purse, since a purse already gave its
                // coin.
                Belongings.Roll(who, into, !who.TryGetComponent<Pocket>(out _));
                RP.Economy.PurseBook.Shared.Looted(key);
            }
        }

        /// <summary>True for a row whose item carries a document.</summary>
        static bool Letter(StackKey row)
        {
            if (row.IsPlain) return false;
            var stack = BagRows.Stack(row, 1);
            return stack.Tag.HasDocument;
        }

        /// <summary>A spot a little off the body.</summary>
        static Vector2 Beside(Character who)
        {
            return (Vector2)who.transform.position + Random.insideUnitCircle * 0.6f;
        }

        /// <summary>Empties the body's purse into the sack: its items as they are, the rest as coin.</summary>
        static void Purse(Pocket purse, Storage.StorageModel into)
        {
            var pieces = 0;
            // What does not fit in the sack is dropped beside the body.
            var at = Beside(purse.GetComponentInParent<Character>());
            foreach (var thing in purse.Contents)
            {
                if (thing.Item is ItemData item)
                {
                    PutOrDrop(into, item, Mathf.Max(1, thing.Pieces), at);
                }
                else pieces += Mathf.Max(0, thing.Worth);
            }

            // Groschen first, then denars.
            PutOrDrop(into, Saving.Content.Item("Groschen"), pieces / 4, at);
            PutOrDrop(into, Saving.Content.Item("Denar"), pieces % 4, at);
            CoinBook.Made("loot", pieces);
            // The purse is marked empty, so it is not taken from twice.
            RP.Economy.PurseBook.Shared.Emptied(CoinBook.PurseKeyOf(purse.GetComponentInParent<Character>()), purse.Rolled);
            purse.enabled = false;
        }

        /// <summary>Puts n of an item into the sack and drops what does not fit at the given spot.</summary>
        static void PutOrDrop(Storage.StorageModel into, ItemData item, int n, Vector2 at)
        {
            if (n <= 0 || !item) return;
            var stack = KeyItems.Stack(item, n);
            var gone = Mathf.Max(0, into.Put(stack.Id, stack.Tag, stack.Count));
            var spill = DeathLoot.Overflow(stack.Count, gone);
            if (spill > 0) WorldItems.Spawn(item, spill, at, default, default);
        }

        /// <summary>Coin into item stacks: groschen first, then denars.</summary>
        public static void Coins(int denars, Storage.StorageModel into)
        {
            if (denars <= 0) return;
            // For example, 11 denars becomes 2 Groschen and 3 Denar.
            Put(into, "Groschen", denars / 4);
            Put(into, "Denar", denars % 4);
        }

        public static void Put(Storage.StorageModel into, string id, int n)
        {
            // A zero or negative count, or an unknown id, puts nothing.
            var item = n > 0 ? Saving.Content.Item(id) : null;
            if (!item) return;
            var stack = KeyItems.Stack(item, n);
            into.Put(stack.Id, stack.Tag, stack.Count);
        }
    }

    /// <summary>Lets a left sack lie until its time is up.</summary>
    public sealed class RemainsLie : MonoBehaviour
    {
        public float Until;

        void Update()
        {
            if (Time.time < Until) return;
            // Unclaimed coin is counted as gone on the deciding side only.
            if (Net.Authority.Decides && TryGetComponent<Chest>(out var chest) && chest.Model != null)
                Modes.Rp.CoinBook.Gone("baked", TreasuryCoin.Total(chest.Model)); // What was still in it is unreached.
            Destroy(gameObject);
        }
    }
}
