using System.Reflection;
using Modes;
using Net;
using Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;
using static Core.Enums;

namespace Program.Tests
{
    /// <summary>The bodies, as the game's spawner makes them from src/Resources, and what they do.</summary>
    [Collection("Engine")]
    public class PlayerTests
    {
        private static void Boot()
        {
            EngineHost.FixedFrameTime = 0.02f;
            EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
            // The game's scene, as the mode loads it: the main menu goes and hands the keys back.
            SceneManager.LoadScene("MainGame");
            EngineHost.Frame();
        }

        /// <summary>Makes the local player's body the way the mode does when this machine's player joins.</summary>
        private static PlayerMovement SpawnLocal(Vector2 at)
        {
            var slot = new PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            return ModeHooks.Bodies.Spawn(slot, SpawnPlan.At(at), BodyMode.Local);
        }

        [Fact]
        public void TheSpawnerMakesThePlayersBodyFromItsPrefabWithItsParts()
        {
            Boot();

            PlayerMovement body = SpawnLocal(new Vector2(3f, 4f));
            EngineHost.Frame();

            Assert.NotNull(body);
            Assert.Same(body, PlayerMovement.Local);
            Assert.Equal(new Vector2(3f, 4f), (Vector2)body.transform.position);
            Assert.NotNull(body.rb);
            Assert.NotNull(body.Health);
            Assert.NotNull(body.GetComponentInChildren<CharacterInventory>());
            Assert.True(body.IsAlive);
            Assert.NotNull(body.GetComponentInChildren<Hurtbox>());
            Assert.NotNull(UnityEngine.Camera.main);

            Character npc = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(6f, 4f) });
            Assert.IsType<NpcBrain>(npc);
            Assert.NotNull(npc.Health);
            Assert.NotNull(npc.GetComponentInChildren<CharacterInventory>());
            Assert.NotNull(npc.GetComponentInChildren<Hurtbox>());
        }

        [Fact]
        public void TheBoundMoveKeyWalksTheBody()
        {
            Boot();
            PlayerMovement body = SpawnLocal(Vector2.zero);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Vector2 from = body.transform.position;

            Keyboard.current.Press(Key.D);
            for (int i = 0; i < 25; i++) EngineHost.Frame();
            Keyboard.current.Release(Key.D);

            Vector2 to = body.transform.position;
            Assert.True(to.x - from.x > 0.5f, $"moved from {from} to {to}");
            Assert.True(Mathf.Abs(to.y - from.y) < 0.1f, $"moved from {from} to {to}");
        }

        /// <summary>The blade's sweep (a Physics2D linecast in WeaponDamage) finds the other body's hurtbox.</summary>
        [Fact]
        public void ASwordBlowLandsOnAnotherBodyAndHurtsIt()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            Character target = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(0.9f, 0f), Facing = Vector2.left });
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            float before = target.Health.Health;
            Character attacker = null;
            void Heard(Damagable hit, Character by, float _)
            {
                if (hit == target.Health) attacker = by;
            }
            Damagable.AnyDamaged += Heard;
            UnityEngine.Camera view = UnityEngine.Camera.main;
            Mouse.current.MoveTo(view.WorldToScreenPoint(target.transform.position));

            Mouse.current.Press(0);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Mouse.current.Release(0);
            for (int i = 0; i < 30; i++) EngineHost.Frame();
            Damagable.AnyDamaged -= Heard;

            Assert.True(target.Health.Health < before, $"health {before} -> {target.Health.Health}");
            Assert.Same(player, attacker);
        }

        /// <summary>Sprint, crouch, roll and emote, each from the key the controls bind it to.</summary>
        [Fact]
        public void TheBoundKeysSprintCrouchRollAndEmote()
        {
            Boot();
            PlayerMovement body = SpawnLocal(Vector2.zero);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            PlayerPrefs.DeleteKey(PlayerMovement.LastEmotePref);

            InputState.Press(Core.Controls.Key(Core.Control.MoveRight));
            InputState.Press(Core.Controls.Key(Core.Control.Sprint));
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.True(body.IsSprinting);
            InputState.Release(Core.Controls.Key(Core.Control.Sprint));
            InputState.Release(Core.Controls.Key(Core.Control.MoveRight));
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.False(body.IsSprinting);

            InputState.Tap(Core.Controls.Key(Core.Control.Crouch));
            EngineHost.Frame();
            Assert.True(body.IsCrouching);
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            if (body.IsCrouching)
            {
                InputState.Tap(Core.Controls.Key(Core.Control.Crouch));
                EngineHost.Frame();
            }
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.False(body.IsCrouching);

            InputState.Tap(Core.Controls.Key(Core.Control.Roll));
            EngineHost.Frame();
            Assert.True(body.IsRolling);
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            Assert.False(body.IsRolling);

            InputState.Tap(Core.Controls.Key(Core.Control.Emote));
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.Equal("Wave", PlayerPrefs.GetString(PlayerMovement.LastEmotePref, ""));
        }

        /// <summary>A body struck by the player remembers who hurt it and turns on them: it runs, or fights, or clutches its cut and backs off.</summary>
        [Fact]
        public void AnNpcStruckByThePlayerTurnsOnThem()
        {
            PlayerMovement player = null;
            NpcBrain brain = null;
            var seen = new System.Collections.Generic.HashSet<NpcBrain.State>();
            bool foughtOrFled = false;
            float apart = 0f;
            // A blow that finds the heart (a roll in Vitals) throws it down for 30 s, and one that cuts its throat
            // has it die on its feet a few seconds on, so it shows nothing; about one in five goes on investigating
            // the blows without ever taking the player for their striker: then a fresh one is struck.
            for (int tries = 0; tries < 5 && !foughtOrFled && !(seen.Contains(NpcBrain.State.Care) && apart > 1.5f); tries++)
            {
                Boot();
                player = SpawnLocal(Vector2.zero);
                brain = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(0.9f, 0f), Facing = Vector2.left });
                // Its nerve is rolled as it is made, a bandage sends it off to bind itself, and a gushing cut
                // opened before it knows the player for a threat has it hold the wound: with its nerve held,
                // no bandage and no cut held, it answers the blows themselves.
                Assert.True(brain.SetSetting("nerve", 1f));
                brain.Bandaging.carried = 0;
                brain.clutchBleeding = float.MaxValue;
                for (int i = 0; i < 10; i++) EngineHost.Frame();
                Assert.Null(brain.Target);

                for (int blow = 0; blow < 6 && brain.Target == null; blow++)
                {
                    // Stepped up to it again, wherever it went after the last blow.
                    player.transform.position = brain.transform.position + new Vector3(-0.9f, 0f, 0f);
                    EngineHost.Frame();
                    Mouse.current.MoveTo(UnityEngine.Camera.main.WorldToScreenPoint(brain.transform.position));
                    Mouse.current.Press(0);
                    for (int i = 0; i < 5; i++) EngineHost.Frame();
                    Mouse.current.Release(0);
                    for (int i = 0; i < 40; i++) EngineHost.Frame();
                }
                if (brain.Target != player) continue;

                seen.Clear();
                apart = 0f;
                for (int i = 0; i < 400 && brain.IsAlive && !brain.IsDown && !foughtOrFled && !(seen.Contains(NpcBrain.State.Care) && apart > 1.5f); i++)
                {
                    EngineHost.Frame();
                    seen.Add(brain.Current);
                    foughtOrFled |= brain.Current is NpcBrain.State.Chase or NpcBrain.State.Circle or NpcBrain.State.Attack or NpcBrain.State.Flee or NpcBrain.State.Retreat or NpcBrain.State.SeekWeapon;
                    apart = Vector2.Distance(brain.transform.position, player.transform.position);
                }
            }

            Assert.True(foughtOrFled || seen.Contains(NpcBrain.State.Care) && apart > 1.5f,
                $"{apart} apart after {string.Join(",", seen)}, alive {brain.IsAlive}, down {brain.IsDown}, after {brain.Target}");
        }

        /// <summary>A body running at its foe past a man its squad mate has hooked, and still out of reach of him when it sees the opening, turns on him once he is in reach.</summary>
        [Fact]
        public void AnNpcJoinsAHookedOpeningOnceItComesInReach()
        {
            Boot();
            PlayerMovement hooked = SpawnLocal(Vector2.zero);
            var joiner = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(-8f, 0f), Facing = Vector2.right });
            var mate = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(-8f, 8f) });
            var foe = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(14f, -0.5f), Facing = Vector2.left });
            joiner.faction = mate.faction = Faction.Blue;
            Arm(joiner, "body/Sword");
            Assert.True(joiner.SetSetting("nerve", 1f) && joiner.SetSetting("aggression", 1f));
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            // The player stands on the joiner's way to its foe. The joiner sees the opening at its reach plus 1, still out
            // of reach, and rolls once for it: a lost roll lets it pass, so the run is made again from the start with a fresh hook.
            bool joined = false;
            for (int run = 0; run < 10 && !joined; run++)
            {
                joiner.Calm();
                joiner.rb.position = new Vector2(-8f, 0f);
                joiner.transform.position = new Vector3(-8f, 0f, 0f);
                NpcSquad.Hooked(hooked, mate, 30f);
                joiner.Attack(foe);
                for (int i = 0; i < 1000 && !joined && joiner.transform.position.x < 2f; i++)
                {
                    EngineHost.Frame();
                    joined = joiner.Target == hooked;
                }
            }
            Assert.True(joined, $"the joiner is {joiner.Current} at {joiner.transform.position}, after {joiner.Target}");
        }

        /// <summary>A body set alight burns its health away; rolls cost stamina and smother the fire long before it burns out.</summary>
        [Fact]
        public void ABurningBodyLosesHealthAndRollsItOut()
        {
            Boot();
            PlayerMovement body = SpawnLocal(Vector2.zero);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            float health = body.Health.Health;
            float stamina = body.Stamina.Current;
            // It walks on the whole time, so it never stands in the flames it drops behind it.
            InputState.Press(Core.Controls.Key(Core.Control.MoveRight));

            Burning fire = Burning.Ignite(body);
            float litAt = Time.time;
            for (int i = 0; i < 30; i++) EngineHost.Frame();
            Assert.True(body.Health.Health < health, $"health {health} -> {body.Health.Health}");

            for (int roll = 0; roll < 2 && fire.IsLit; roll++)
            {
                while (!body.CanRoll) EngineHost.Frame();
                InputState.Tap(Core.Controls.Key(Core.Control.Roll));
                EngineHost.Frame();
                Assert.True(body.IsRolling, $"roll {roll} did not start at {Time.time - litAt} s, lit {fire.IsLit}");
                while (body.IsRolling) EngineHost.Frame();
                if (roll == 0) Assert.True(body.Stamina.Current < stamina, $"stamina {stamina} -> {body.Stamina.Current}");
            }

            InputState.Release(Core.Controls.Key(Core.Control.MoveRight));
            Assert.False(fire.IsLit, $"still lit after {Time.time - litAt} s");
            Assert.True(Time.time - litAt < fire.playerFuel, $"out after {Time.time - litAt} s");
        }

        /// <summary>A body once only shown alight, then set on fire for real, burns like any other.</summary>
        [Fact]
        public void ABodyOnceShownAlightBurnsWhenSetOnFireForReal()
        {
            Boot();
            PlayerMovement body = SpawnLocal(Vector2.zero);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            float health = body.Health.Health;

            Burning.Show(body, true);
            Burning.Show(body, false);
            Burning fire = Burning.Ignite(body);
            for (int i = 0; i < 60 && body.Health.Health >= health; i++) EngineHost.Frame();
            Assert.True(body.Health.Health < health, $"health {health} -> {body.Health.Health}, lit {fire.IsLit}");
        }

        /// <summary>A sword on the floor is taken up with the interact key (through the scene's InteractionManager), drawn by its slot key, holstered and dropped.</summary>
        [Fact]
        public void ASwordIsPickedUpDrawnHolsteredAndDropped()
        {
            Boot();
            // The mode's own slot for this machine's player, in the roster and bound to its body.
            var slot = new PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            Roster.Add(slot);
            PlayerMovement player = ModeHooks.Bodies.Spawn(slot, SpawnPlan.At(Vector2.zero), BodyMode.Local);
            slot.Body = player;
            var manager = new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
            var loose = Object.Instantiate(Resources.Load<GameObject>("body/Sword"), new Vector3(0.6f, 0f, 0f), Quaternion.identity).GetComponent<WeaponPickup>();
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            WeaponPickup first = bag.CurrentWeaponHeld;
            Assert.NotNull(first);
            Assert.Same(loose, manager.Current);

            int SlotOfLoose()
            {
                for (int k = 0; k < 5; k++)
                    if (ReferenceEquals(bag.InSlot(k), loose)) return k;
                return -1;
            }
            // A loose thing's prompt may hide until asked for: the first press shows it, the next takes it.
            for (int press = 0; press < 2 && SlotOfLoose() < 0; press++)
            {
                InputState.Tap(Core.Controls.Key(Core.Control.Interact));
                for (int i = 0; i < 50; i++) EngineHost.Frame();
            }
            int held = SlotOfLoose();
            Assert.True(held >= 0, "not in any slot");

            for (int key = 0; key < 5 && bag.CurrentWeaponHeld != loose; key++)
            {
                InputState.Tap(Core.Controls.Key((Core.Control)((int)Core.Control.Weapon1 + key)));
                for (int i = 0; i < 60; i++) EngineHost.Frame();
            }
            Assert.Same(loose, bag.CurrentWeaponHeld);

            // The hands are let go of once the draw is done.
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            InputState.Tap(Core.Controls.Key(Core.Control.Holster));
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            Assert.Null(bag.CurrentWeaponHeld);
            Assert.True(loose.Weapon.Stowed);

            InputState.Tap(Core.Controls.Key((Core.Control)((int)Core.Control.Weapon1 + held)));
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            Assert.Same(loose, bag.CurrentWeaponHeld);
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            InputState.Tap(Core.Controls.Key(Core.Control.DropWeapon));
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            Assert.Null(bag.CurrentWeaponHeld);
            Assert.True(loose.Interactable);
        }

        [Fact]
        public void TheUseKeyBindsACutWithABandageFromTheBag()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            ItemData bandage = bag.ItemAt(0);
            player.Health.Damage(20f, Vector2.left, DamageType.Physical, 0f, null, player.GetComponentInChildren<Hurtbox>(), WoundKind.Cut);
            Wounds.Wound cut = player.Wounds.NextToDress();
            Assert.NotNull(cut);

            Keyboard.current.Tap(Key.Q);
            for (int i = 0; i < 200; i++) EngineHost.Frame();

            Assert.True(cut.dressed);
            Assert.Equal(1u, bag.AmountOf(bandage));
        }

        /// <summary>The next-item key picks a potion from the bag and the use key drinks it off: it heals and the rush comes on.</summary>
        [Fact]
        public void ADrinkPickedWithTheItemKeysHealsAndRushes()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            var potion = Resources.Load<ItemData>("body/Potion");
            Assert.True(bag.AddItem(potion).Item1);
            player.Health.Damage(40f, Vector2.left, DamageType.Physical, 0f, null, player.GetComponentInChildren<Hurtbox>(), WoundKind.Blunt);
            float hurt = player.Health.Health;

            for (int key = 0; key < 3 && bag.SelectedKey.Item != potion; key++)
            {
                InputState.Tap(Core.Controls.Key(Core.Control.NextItem));
                EngineHost.Frame();
            }
            Assert.Same(potion, bag.SelectedKey.Item);
            InputState.Tap(Core.Controls.Key(Core.Control.UseItem));
            EngineHost.Frame();
            Assert.True(player.Drinking.Active);
            for (int i = 0; i < 100 && player.Drinking.Active; i++) EngineHost.Frame();

            Assert.False(player.Drinking.Active);
            Assert.Equal(0u, bag.AmountOf(potion));
            Assert.True(player.Health.Health >= hurt + 25f, $"health {hurt} -> {player.Health.Health}");
            // The rush rises over its first moments.
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.True(Rush.Level > 0f);
        }

        /// <summary>A man of the place is dressed in an arming cap and the kettle hat over it, each on his head.</summary>
        [Fact]
        public void AManOfThePlaceWearsAKettleHatOverAnArmingCap()
        {
            Boot();
            Character man = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = Vector2.zero });
            Outfit outfit = man.GetComponent<Outfit>();
            foreach (string id in new[] { "ArmingCap", "Kettlehat" })
            {
                var piece = Object.Instantiate(Outfitter.Thing(id), Vector3.zero, Quaternion.identity).GetComponent<ArmorPiece>();
                Assert.True(outfit.Wear(piece, out _), id + " is refused");
                Assert.True(piece.transform.IsChildOf(outfit.Part("Head")), id + " is not on his head");
            }
        }

        /// <summary>An arming cap and a visored helm on the floor are put on with the interact key; the visor key lets the visor down over the face and lifts it again.</summary>
        [Fact]
        public void AHelmIsPutOnAndItsVisorLetDownByTheKeys()
        {
            Boot();
            // The mode's own slot for this machine's player, in the roster and bound to its body.
            var slot = new PlayerSlot { IsLocal = true, Name = "Tester", Account = "tester" };
            Roster.Add(slot);
            PlayerMovement player = ModeHooks.Bodies.Spawn(slot, SpawnPlan.At(Vector2.zero), BodyMode.Local);
            slot.Body = player;
            var manager = new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
            GameObject cap = Object.Instantiate(Resources.Load<GameObject>("body/Cap"), new Vector3(0.4f, 0f, 0f), Quaternion.identity);
            GameObject helm = Object.Instantiate(Resources.Load<GameObject>("body/Helm"), new Vector3(0.7f, 0f, 0f), Quaternion.identity);
            var piece = helm.GetComponent<ArmorPiece>();
            var visor = helm.GetComponent<Visor>();
            Outfit outfit = player.GetComponent<Outfit>();
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            // A helm goes on over a cap or a coif only.
            Assert.False(outfit.CanWear(piece, out _));

            // The nearest first; a loose thing's prompt may hide until asked for.
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int press = 0; press < 4 && !System.Linq.Enumerable.Contains(outfit.Worn, piece); press++)
            {
                // The hands take nothing up while the sword's draw still has them.
                for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
                InputState.Tap(Core.Controls.Key(Core.Control.Interact));
                for (int i = 0; i < 100; i++) EngineHost.Frame();
            }
            Assert.Contains(cap.GetComponent<ArmorPiece>(), outfit.Worn);
            Assert.Contains(piece, outfit.Worn);
            Assert.True(helm.transform.IsChildOf(player.transform));
            Assert.False(visor.closed);
            Assert.Equal(visor.openFront, piece.front);

            // The hand goes up to it only when it is free.
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            InputState.Tap(Core.Controls.Key(Core.Control.Visor));
            for (int i = 0; i < 50; i++) EngineHost.Frame();
            Assert.True(visor.closed);
            Assert.Equal(visor.closedFront, piece.front);

            InputState.Tap(Core.Controls.Key(Core.Control.Visor));
            for (int i = 0; i < 50; i++) EngineHost.Frame();
            Assert.False(visor.closed);
        }

        /// <summary>In the world's clock and weather: sprinting spends stamina and a rest brings it back, rain soaks the body, and hours gone by empty the belly.</summary>
        [Fact]
        public void StaminaWetnessAndHungerChangeWithWhatHappensToTheBody()
        {
            Boot();
            // The world's scene holds one clock and one weather system; the stand-in's scenes come empty.
            var world = new GameObject("World");
            World.WorldClock clock = world.AddComponent<World.WorldClock>();
            World.WeatherSystem weather = world.AddComponent<World.WeatherSystem>();
            PlayerMovement body = SpawnLocal(Vector2.zero);
            weather.SetWeather("Clear", 0f, true);
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Stamina stamina = body.Stamina;
            var wet = body.GetComponent<Wetness>();
            Hunger hunger = body.GetComponent<Hunger>();
            float rested = stamina.Current, fed = hunger.Satiety;
            Assert.Equal(0f, wet.Value);

            InputState.Press(Core.Controls.Key(Core.Control.MoveRight));
            InputState.Press(Core.Controls.Key(Core.Control.Sprint));
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            InputState.Release(Core.Controls.Key(Core.Control.Sprint));
            InputState.Release(Core.Controls.Key(Core.Control.MoveRight));
            float run = stamina.Current;
            Assert.True(run < rested, $"stamina {rested} -> {run}");
            for (int i = 0; i < 150; i++) EngineHost.Frame();
            Assert.True(stamina.Current > run, $"stamina {run} -> {stamina.Current} at rest");

            weather.SetWeather("Rain", 0f, true);
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            Assert.True(weather.Rain > 0f);
            float soaked = wet.Value;
            Assert.True(soaked > 0.02f, $"wet {soaked}");
            weather.SetWeather("Clear", 0f, true);
            for (int i = 0; i < 50; i++) EngineHost.Frame();
            Assert.True(wet.Value < soaked, $"wet {soaked} -> {wet.Value} after the rain");

            Assert.True(clock.Jump(6 * 60));
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.True(hunger.Satiety < fed - 0.2f, $"satiety {fed} -> {hunger.Satiety} six hours on");
        }

        /// <summary>A body near the player says a line for its situation from Barks/en through the game's bark caller, then keeps quiet a while; a situation with no lines is not said.</summary>
        [Fact]
        public void AnNpcSaysABarkForItsSituationAndThenKeepsQuiet()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            var brain = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(2f, 0f), Facing = Vector2.left });
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            Assert.Equal("Argh!", Barks.Line("hurt"));
            Assert.False(BarkCaller.Remark(brain, "no_such_situation"));
            Assert.True(BarkCaller.Remark(brain, "hurt"));
            EngineHost.Frame();
            Assert.False(BarkCaller.Remark(brain, "hurt"));
            Assert.True(BarkCaller.Remark(brain, "hurt", urgent: true));
        }

        /// <summary>A body with bandages sees an ally bleeding from a cut who has none, goes over and binds it with one of its own.</summary>
        [Fact]
        public void AnNpcTendsABleedingAllyWithItsBandage()
        {
            Boot();
            var helper = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(0f, 0f), Facing = Vector2.right });
            var hurt = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(2f, 0f), Facing = Vector2.left });
            // Two villagers, as the spawner's order would side them; the hurt one has no bandage of its own left, the helper carries its two.
            helper.faction = hurt.faction = Faction.Civilian;
            hurt.Bandaging.carried = 0;
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            hurt.Health.Damage(20f, Vector2.left, DamageType.Physical, 0f, null, hurt.GetComponentInChildren<Hurtbox>(), WoundKind.Cut);
            Wounds.Wound cut = hurt.Wounds.NextToDress();
            Assert.NotNull(cut);

            bool cared = false;
            for (int i = 0; i < 1000 && !cut.dressed; i++)
            {
                EngineHost.Frame();
                cared |= helper.Current == NpcBrain.State.Care;
            }

            Assert.True(cared);
            Assert.True(cut.dressed);
            Assert.Equal(1, helper.Bandaging.carried);
        }

        /// <summary>A body on a day of work, home and bed is at work by day and goes home when the world clock reaches the evening.</summary>
        [Fact]
        public void AnNpcsDayTakesItFromWorkToHomeWithTheHour()
        {
            Boot();
            // The world's scene holds its clock; the stand-in's scenes come empty.
            World.WorldClock clock = new GameObject("World").AddComponent<World.WorldClock>();
            EngineHost.Frame();
            Assert.True(clock.Jump(clock.MinutesUntil(9, 0)));
            var brain = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = Vector2.zero });
            var day = brain.gameObject.AddComponent<NpcSchedule>();
            day.blocks.Add(new NpcSchedule.Block { name = "Work", start = 8f, activity = new StandActivity { place = new Vector2(4f, 0f) } });
            day.blocks.Add(new NpcSchedule.Block { name = "Home", start = 18f, activity = new StandActivity { place = new Vector2(-4f, 1f) } });
            day.blocks.Add(new NpcSchedule.Block { name = "Bed", start = 22f, activity = new StandActivity { place = new Vector2(-4f, 3f) } });
            for (int i = 0; i < 100; i++) EngineHost.Frame();
            Assert.Equal("Work", day.Current?.name);
            Assert.True(Vector2.Distance(brain.transform.position, new Vector2(4f, 0f)) < 1f, $"at {brain.transform.position} by day");

            Assert.True(clock.Jump(clock.MinutesUntil(18, 5)));
            for (int i = 0; i < 500 && Vector2.Distance(brain.transform.position, new Vector2(-4f, 1f)) > 1f; i++) EngineHost.Frame();
            Assert.Equal("Home", day.Current?.name);
            Assert.True(Vector2.Distance(brain.transform.position, new Vector2(-4f, 1f)) < 1f, $"at {brain.transform.position} at evening");
        }

        /// <summary>A body seated on its own spot that is sent to one another body holds is refused, and keeps its seat.</summary>
        [Fact]
        public void AnNpcSentToATakenSpotKeepsTheOneItHolds()
        {
            Boot();
            var sitter = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = Vector2.zero });
            var other = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(3f, 0f) });
            Spot mine = new GameObject("Bench").AddComponent<Spot>();
            Spot theirs = new GameObject("Stool").AddComponent<Spot>();
            mine.transform.position = Vector2.zero;
            theirs.transform.position = new Vector2(3f, 0f);
            EngineHost.Frame();
            Assert.True(sitter.SpotUser.Use(mine, true));
            Assert.True(other.SpotUser.Use(theirs, true));
            EngineHost.Frame();

            Assert.False(sitter.SpotUser.Use(theirs));
            Assert.Same(mine, sitter.SpotUser.Spot);
            Assert.Same(sitter, mine.Occupant);
            Assert.True(sitter.OnSpot);
            Assert.Same(other, theirs.Occupant);
        }

        /// <summary>A sack shouldered puts the sword away and slows the walk; the drop key sets it down where the body stands.</summary>
        [Fact]
        public void AHeavySackIsCarriedSlowerAndSetDownByTheDropKey()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            float free = player.CurrentMaxSpeed;
            Heavy sack = Resources.Load<Heavy>("Heavies/Sack");
            Assert.Contains(sack, Heavy.All);

            Assert.True(player.Carrying.Take(sack));
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.True(player.Carrying.Active);
            Assert.True(bag.CurrentWeaponHeld.Weapon.IsSheathed);
            Assert.True(player.CurrentMaxSpeed < free * 0.7f, $"speed {free} -> {player.CurrentMaxSpeed}");

            InputState.Tap(Core.Controls.Key(Core.Control.DropWeapon));
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.False(player.Carrying.Active);
            Assert.NotNull(bag.CurrentWeaponHeld);
            Assert.NotNull(GameObject.Find("SackLying(Clone)"));
        }

        /// <summary>The player's body mounts a saddled horse from its prompt, rides it on, and the get-off key brings it down on its own feet beside the horse.</summary>
        [Fact]
        public void ThePlayersBodyMountsRidesAndGetsOffAHorse()
        {
            Boot();
            // A saddled horse, as the scene would hold one.
            var beast = new GameObject("horse");
            beast.transform.position = new Vector3(1.5f, 0f, 0f);
            beast.AddComponent<Rigidbody2D>().gravityScale = 0f;
            var horse = beast.AddComponent<Animals.Horse>();
            var mount = beast.AddComponent<Animals.HorseMount>();
            horse.wander = 0f;
            horse.Tack(true, Animals.Saddle.Riding, Animals.Livery.Own);
            PlayerMovement rider = SpawnLocal(new Vector2(1f, 0.6f));
            // Without the body's view: with a camera the ride's presentation runs in full on the stand-in, a quarter second a frame.
            rider.GetComponentInChildren<UnityEngine.Camera>().gameObject.SetActive(false);
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            Assert.Equal("Mount", mount.InteractionText);
            mount.OnInteracted();
            for (int i = 0; i < 200 && rider.Riding.Now != Riding.Phase.Seated; i++) EngineHost.Frame();
            Assert.Equal(Riding.Phase.Seated, rider.Riding.Now);
            Assert.Same(horse, rider.Riding.Horse);
            Assert.True(rider.Mounted);

            Vector2 from = horse.transform.position;
            InputState.Press(Core.Controls.Key(Core.Control.MoveUp));
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            InputState.Release(Core.Controls.Key(Core.Control.MoveUp));
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            Assert.True(Vector2.Distance(horse.transform.position, from) > 1f, $"the horse stayed at {horse.transform.position}");

            InputState.Tap(Core.Controls.Key(Core.Control.GetOff));
            for (int i = 0; i < 200 && rider.Riding.Now != Riding.Phase.None; i++) EngineHost.Frame();
            Assert.Equal(Riding.Phase.None, rider.Riding.Now);
            Assert.False(rider.Mounted);
            Assert.Null(horse.Rider);
            Assert.InRange(Vector2.Distance(rider.transform.position, horse.transform.position), 0.1f, 2f);
        }

        [Fact]
        public void AnNpcBodyGoesAboutOnItsOwnBrain()
        {
            Boot();
            Character npc = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(3f, 0f), Facing = Vector2.left });
            var brain = Assert.IsType<NpcBrain>(npc);
            bool patrolled = false;

            // It stops now and then to look about, so it is given up to twelve seconds.
            for (int i = 0; i < 600 && !(patrolled && Vector2.Distance(brain.transform.position, new Vector2(3f, 0f)) > 0.5f); i++)
            {
                EngineHost.Frame();
                patrolled |= brain.Current == NpcBrain.State.Patrol;
            }

            Assert.True(patrolled);
            Assert.True(Vector2.Distance(brain.transform.position, new Vector2(3f, 0f)) > 0.5f, $"still at {brain.transform.position}");
        }

        /// <summary>Gives a spawned body a weapon from its prefab in body/, through the inventory's own equip.</summary>
        private static WeaponPickup Arm(Character body, string prefab)
        {
            var weapon = Object.Instantiate(Resources.Load<GameObject>(prefab), body.transform.position, Quaternion.identity).GetComponent<WeaponPickup>();
            body.GetComponentInChildren<CharacterInventory>().EquipDirect(weapon);
            return weapon;
        }

        /// <summary>The attack key held nocks an arrow from the quiver and draws; let go, the arrow flies and sticks in the other body.</summary>
        [Fact]
        public void ABowShotLandsOnAnotherBodyAndHurtsIt()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            Character target = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(3f, 0f), Facing = Vector2.left });
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            WeaponPickup quiver = Arm(player, "body/Quiver");
            WeaponPickup bow = Arm(player, "body/Bow");
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            Assert.Same(bow, bag.CurrentWeaponHeld);
            int arrows = ((Quiver)quiver.Weapon).Count;
            float before = target.Health.Health;
            Character attacker = null;
            void Heard(Damagable hit, Character by, float _)
            {
                if (hit == target.Health) attacker = by;
            }
            Damagable.AnyDamaged += Heard;

            FramesAimedAt(target, 1);
            Mouse.current.Press(0);
            FramesAimedAt(target, 100);
            Assert.True(((BowWeapon)bow.Weapon).IsPullingBack, "not drawn");
            Mouse.current.Release(0);
            FramesAimedAt(target, 60);
            Damagable.AnyDamaged -= Heard;

            Assert.Equal(arrows - 1, ((Quiver)quiver.Weapon).Count);
            Assert.True(target.Health.Health < before, $"health {before} -> {target.Health.Health}");
            Assert.Same(player, attacker);
        }

        /// <summary>Runs frames with the cursor kept on a body, as the camera leans after it.</summary>
        private static void FramesAimedAt(Character target, int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                Mouse.current.MoveTo(UnityEngine.Camera.main.WorldToScreenPoint(target.transform.position + new Vector3(0f, 0.45f, 0f)));
                EngineHost.Frame();
            }
        }

        /// <summary>A crossbow spanned, loaded from the bolt case, raised and loosed; then the next-weapon key brings the sword out and the special key throws it.</summary>
        [Fact]
        public void ACrossboltAndAThrownSwordLandOnOtherBodies()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            Character first = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(3f, 0f), Facing = Vector2.left });
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            WeaponPickup sword = bag.CurrentWeaponHeld;
            Arm(player, "body/BoltCase");
            WeaponPickup crossbow = Arm(player, "body/Crossbow");
            var bow = (CrossbowWeapon)crossbow.Weapon;
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            float firstBefore = first.Health.Health;

            FramesAimedAt(first, 1);
            Mouse.current.Press(0);
            FramesAimedAt(first, 2);
            Mouse.current.Release(0);
            for (int i = 0; i < 300 && !bow.Loaded; i++) FramesAimedAt(first, 1);
            Assert.True(bow.Loaded, "not loaded");
            Mouse.current.Press(0);
            FramesAimedAt(first, 10);
            Assert.True(bow.IsAiming, "not raised");
            Mouse.current.Release(0);
            FramesAimedAt(first, 40);
            Assert.False(bow.Loaded);
            Assert.True(first.Health.Health < firstBefore, $"health {firstBefore} -> {first.Health.Health}");

            // The other body is met only now, so it has not wandered off.
            Character second = Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = (Vector2)player.transform.position + new Vector2(-2.5f, 0f), Facing = Vector2.right });
            float secondBefore = second.Health.Health;
            for (int key = 0; key < 5 && bag.CurrentWeaponHeld != sword; key++)
            {
                InputState.Tap(Core.Controls.Key(Core.Control.NextWeapon));
                FramesAimedAt(second, 60);
            }
            Assert.Same(sword, bag.CurrentWeaponHeld);
            for (int i = 0; i < 300 && bag.HandsBusy; i++) FramesAimedAt(second, 1);
            InputState.Tap(Core.Controls.Key(Core.Control.Special));
            FramesAimedAt(second, 100);
            Assert.Null(bag.CurrentWeaponHeld);
            Assert.True(second.Health.Health < secondBefore, $"health {secondBefore} -> {second.Health.Health}");
        }

        [Fact]
        public void AMindsTraitIsChangedAndPutBackByName()
        {
            Boot();
            var brain = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = Vector2.zero });
            EngineHost.Frame();
            float rolled = brain.Setting("aggression");

            Assert.Contains("aggression", NpcBrain.SettingNames);
            Assert.True(brain.SetSetting("aggression", 0.95f));
            Assert.Equal(0.95f, brain.Setting("aggression"));
            brain.ResetSetting("aggression");

            Assert.Equal(rolled, brain.Setting("aggression"));
            Assert.False(brain.SetSetting("golf", 1f));
        }

        /// <summary>A body drilling blows from a side lane at the player, who holds the guard key up behind the shield on his arm: the shield takes the blows, the body behind it none.</summary>
        [Fact]
        public void AShieldRaisedByTheGuardKeyTakesTheBlowsInsteadOfTheBody()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            var foe = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(1.2f, 0f), Facing = Vector2.left });
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Arm(foe, "body/Sword");
            // A drill partner who holds his nerve when his blows are turned.
            Assert.True(foe.SetSetting("nerve", 1f));
            var shield = Object.Instantiate(Resources.Load<GameObject>("body/Shield"), player.transform.position, Quaternion.identity).GetComponent<Shield>();
            bag.TakeShield(shield);
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            Assert.Same(shield, Shield.On(player));
            float before = player.Health.Health, wood = shield.Health;

            InputState.Press(Core.Controls.Key(Core.Control.Guard));
            FramesAimedAt(foe, 20);
            Assert.True(shield.Raised);
            // Drill orders as the training yard gives them. A side lane: a cut from the top lane goes over a rim at the roll of a die.
            // Close: a blocked blow shoves the body back, and it steps in again only when more than 0.35 off its set distance.
            foe.Drill = new NpcBrain.DrillOrders { Partner = player, Strikes = true, Lane = Lane.Right, Distance = 0.7f, Windup = 0.5f, Pause = 0.5f };
            for (int i = 0; i < 600 && foe.DrillBlows < 3; i++) FramesAimedAt(foe, 1);
            FramesAimedAt(foe, 40);
            InputState.Release(Core.Controls.Key(Core.Control.Guard));

            Assert.Equal(3, foe.DrillBlows);
            Assert.True(shield.Health < wood, $"shield {wood} -> {shield.Health}");
            Assert.Equal(before, player.Health.Health);
        }

        /// <summary>A piece torn loose off a shield held still, and left hanging off a hinge away from the shield's pivot, hangs still on its first frame: where it was put is no jolt.</summary>
        [Fact]
        public void APieceLeftHangingOffAStillShieldHangsStillOnItsFirstFrame()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            EngineHost.Frame();
            var shield = Object.Instantiate(Resources.Load<GameObject>("body/Shield"), player.transform.position, Quaternion.identity).GetComponent<Shield>();
            bag.TakeShield(shield);
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            Assert.Same(shield, Shield.On(player));
            Transform face = shield.Look.transform;
            // Until the arm has brought the shield to rest.
            bool moved = true;
            for (int i = 0; i < 300 && moved; i++)
            {
                Vector3 was = face.position;
                float turned = face.eulerAngles.z;
                EngineHost.Frame();
                moved = (face.position - was).sqrMagnitude > 1e-8f || Mathf.Abs(Mathf.DeltaAngle(turned, face.eulerAngles.z)) > 0.01f;
            }
            Assert.False(moved);
            Sprite Shard() => Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 1f), 16f);
            // Hinged 0.3 right of and 0.2 above the pivot, with the piece out level beside its hinge: in its first
            // frame gravity alone turns it about 1 degree.
            HangingPiece piece = HangingPiece.Make(shield, face, Shard(), Shard(), new Vector2(0.3f, 0.2f), new Vector2(0.1f, 0f), false, Time.time + 10f, 1);
            EngineHost.Frame();

            Assert.True(piece.Hanging);
            float angle = Mathf.DeltaAngle(0f, piece.transform.localEulerAngles.z);
            Assert.True(Mathf.Abs(angle) < 2f, $"swung {angle} degrees on its first frame");
        }

        /// <summary>The player's body, with the hands its prefab gives it, walks up before a bridled horse's head, takes the reins with the interact key and walks off with the horse behind.</summary>
        [Fact]
        public void ThePlayerTakesAHorsesReinsByTheInteractKeyAndLeadsIt()
        {
            Boot();
            var beast = new GameObject("horse");
            beast.AddComponent<Rigidbody2D>().gravityScale = 0f;
            var horse = beast.AddComponent<Animals.Horse>();
            beast.AddComponent<Animals.HorseMount>();
            horse.wander = 0f;
            horse.Tack(true, Animals.Saddle.Riding, Animals.Livery.Own);
            PlayerMovement player = SpawnLocal(horse.ToWorld(new Vector2(1.3f, 0f)));
            var manager = new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
            // Without the body's view, as in the ride: its presentation runs in full on the stand-in.
            player.GetComponentInChildren<UnityEngine.Camera>().gameObject.SetActive(false);
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.NotNull(player.GetComponentInChildren<ProceduralHands>());
            var lead = Assert.IsType<Animals.HorseLead>(manager.Current);
            Assert.Equal("Lead", lead.InteractionText);

            InputState.Tap(Core.Controls.Key(Core.Control.Interact));
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.Same(horse, player.Leading.Led);
            Assert.Same(player.transform, horse.LedBy);

            Vector2 from = horse.transform.position;
            Vector2 away = ((Vector2)player.transform.position - from).normalized;
            KeyCode walk = Core.Controls.Key(away.x >= 0f ? Core.Control.MoveRight : Core.Control.MoveLeft);
            InputState.Press(walk);
            for (int i = 0; i < 60; i++) EngineHost.Frame();
            InputState.Release(walk);
            Vector2 went = (Vector2)horse.transform.position - from;
            Assert.True(Mathf.Sign(went.x) == Mathf.Sign(away.x) && Mathf.Abs(went.x) > 1f, $"the horse went {went}");
            Assert.Same(horse, player.Leading.Led);
        }

        /// <summary>A fiddle in hand is bowed: with the attack key held, the cursor swept round the body sounds its notes, and others hear music.</summary>
        [Fact]
        public void AFiddleInHandIsBowedByTheCursorSweptRoundWithTheAttackKeyHeld()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            WeaponPickup fiddle = Arm(player, "body/Fiddle");
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            Assert.Same(fiddle, bag.CurrentWeaponHeld);
            Assert.True(fiddle.GetComponent<Fiddle>().Using);
            int notes = 0;
            void Heard(Vector2 at, float range, NoiseKind kind)
            {
                if (kind == NoiseKind.Music) notes++;
            }
            Noise.Made += Heard;

            Mouse.current.Press(0);
            for (int i = 0; i < 60; i++)
            {
                // A sweep to and fro, a tenth of a turn a frame: each turn back is a new stroke.
                float angle = Mathf.PingPong(i * 0.6f, 3f);
                Vector3 cursor = player.transform.position + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * 1.5f;
                Mouse.current.MoveTo(UnityEngine.Camera.main.WorldToScreenPoint(cursor));
                EngineHost.Frame();
            }
            Mouse.current.Release(0);
            EngineHost.Frame();
            Noise.Made -= Heard;

            Assert.True(notes >= 2, $"{notes} notes");
        }

        /// <summary>A soldier goes to a comrade down on broken legs with a bandit near him, takes hold of him and drags him off, out of the bandit's way.</summary>
        [Fact]
        public void AnNpcDragsADownedComradeAwayFromAThreat()
        {
            Boot();
            var helper = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(0f, 0f), Facing = Vector2.right });
            var hurt = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(2.5f, 0f), Facing = Vector2.left });
            helper.faction = hurt.faction = Faction.Soldier;
            // The bandit stands at the helper's back: near enough to the downed man, out of the helper's sight.
            PlayerMovement bandit = SpawnLocal(new Vector2(-4f, 0f));
            bandit.faction = Faction.Bandit;
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            // As a lost leg begins it.
            hurt.GetComponentInChildren<Crawl>().Begin();
            Assert.True(hurt.Downed);
            Vector2 lay = hurt.transform.position;

            bool held = false;
            for (int i = 0; i < 600 && !held; i++)
            {
                EngineHost.Frame();
                held = helper.Dragging.Active && helper.Dragging.Holding == hurt;
            }
            Assert.True(held, $"the helper is {helper.Current} at {helper.transform.position}");
            // Hauling, it walks at less than half its pace.
            for (int i = 0; i < 200; i++) EngineHost.Frame();

            Vector2 went = (Vector2)hurt.transform.position - lay;
            Assert.True(went.x > 0.6f, $"the downed man went {went}");
        }

        /// <summary>This class's ports for a hosted game, in the test's process or from the start: 25400 to 25899.</summary>
        private static int Port(int step) => 25400 + System.Environment.ProcessId % 50 * 10 + step;

        /// <summary>The NPC bodies of this name that stand in the world.</summary>
        private static System.Collections.Generic.List<NpcBrain> Npcs(string name)
        {
            var found = new System.Collections.Generic.List<NpcBrain>();
            foreach (Character body in Character.All)
                if (body is NpcBrain brain && brain != null && brain.name == name) found.Add(brain);
            return found;
        }

        /// <summary>On a hosting process the NPC maker makes a brigand and a watchman from their kits, each given to the network; their brains go for each other and the blows land.</summary>
        [Fact]
        public void OnAHostTheNpcMakerMakesMenWhoseBrainsFight()
        {
            RpTests.Village(Port(0), player =>
            {
                EngineHost.FixedFrameTime = 0.05f;
                Vector2 at = (Vector2)player.transform.position + new Vector2(10f, 0f);
                NpcBrain brigand = NpcMaker.Make(new NpcMaker.Order { Name = "Brigand", Kit = "brigand", Side = Faction.Bandit, Id = 0x7B000001u }, at + new Vector2(2.5f, 0f), Vector2.left);
                NpcBrain watchman = NpcMaker.Make(new NpcMaker.Order { Name = "Watchman", Kit = "watchman", Side = Faction.Soldier, Id = 0x7B000002u }, at, Vector2.right);
                Assert.NotNull(brigand);
                Assert.NotNull(watchman);
                // Each man's nerve is rolled as he is made; a low roll sends him off before he fights.
                Assert.True(brigand.SetSetting("nerve", 1f) && watchman.SetSetting("nerve", 1f));
                Assert.Equal(Faction.Bandit, brigand.faction);
                Assert.Equal(Faction.Soldier, watchman.faction);
                Assert.NotNull(Net.Bodies.NetBody.Of(brigand));
                Character struck = null;
                void Heard(Damagable hit, Character by, float _)
                {
                    if (by == brigand || by == watchman) struck ??= hit.Owner;
                }
                Damagable.AnyDamaged += Heard;
                var seen = new System.Collections.Generic.HashSet<NpcBrain.State>();
                try
                {
                    for (int i = 0; i < 600 && struck == null; i++)
                    {
                        EngineHost.Frame();
                        seen.Add(brigand.Current);
                    }
                }
                finally
                {
                    Damagable.AnyDamaged -= Heard;
                }

                Assert.True(struck != null, $"no blow landed; the brigand was {string.Join(",", seen)}, aimed at {brigand.Target}");
                Assert.True(brigand.Target == watchman || watchman.Target == brigand, $"{brigand.Target} / {watchman.Target}");
            }, newcomer: false);
        }

        /// <summary>A body with no nerve left, badly hurt by the player, is frightened off: it backs away and then runs from them.</summary>
        [Fact]
        public void ABadlyHurtNpcWithNoNerveFleesFromItsAttacker()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            var brain = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(4f, 0f), Facing = Vector2.left });
            Assert.True(brain.SetSetting("nerve", 0f));
            for (int i = 0; i < 10; i++) EngineHost.Frame();

            // Blows landed half a second apart as the blade lands them, on no part, so nothing bleeds it into clutching a wound or breaks its legs;
            // it has no bandage to go off and bind itself with.
            brain.Bandaging.carried = 0;
            float blow = brain.Health.MaxHealth * 0.15f;
            for (int i = 0; i < 5 && brain.Target == null; i++)
            {
                brain.Health.Damage(blow, Vector2.right, DamageType.Physical, 0f, player);
                NpcBrain.Struck(brain, player, true, blow);
                for (int f = 0; f < 25 && brain.Target == null; f++) EngineHost.Frame();
            }
            var seen = new System.Collections.Generic.List<NpcBrain.State>();
            Character from = null;
            float apart = 4f;
            for (int i = 0; i < 800 && !(seen.Contains(NpcBrain.State.Flee) && apart > 8f); i++)
            {
                EngineHost.Frame();
                if (seen.Count == 0 || seen[seen.Count - 1] != brain.Current) seen.Add(brain.Current);
                if (brain.Current == NpcBrain.State.Flee && from == null) from = brain.Target;
                apart = Vector2.Distance(brain.transform.position, player.transform.position);
            }

            Assert.True(seen.Contains(NpcBrain.State.Flee), $"{apart} apart after {string.Join(",", seen)}");
            Assert.Same(player, from);
            Assert.True(apart > 8f, $"{apart} apart after {string.Join(",", seen)}");
        }

        /// <summary>In the RP world, which lets villagers be, a village the host's player comes near is peopled with its guards and folk through the NPC maker.</summary>
        [Fact]
        public void AmbientFolkPeopleAVillageNearTheHostsPlayer()
        {
            RpTests.Village(Port(1), player =>
            {
                // The valley and a village's area as the scene holds them, beside the player.
                Vector2 at = (Vector2)player.transform.position + new Vector2(30f, 0f);
                new GameObject("Valley Relief").AddComponent<Environment.ValleyRelief>();
                var village = new GameObject("Village");
                village.SetActive(false);
                var ring = new System.Collections.Generic.List<Unity.Mathematics.float3>();
                foreach (Vector2 corner in new[] { new Vector2(-15f, -15f), new Vector2(15f, -15f), new Vector2(15f, 15f), new Vector2(-15f, 15f) })
                    ring.Add(new Unity.Mathematics.float3(at.x + corner.x, at.y + corner.y, 0f));
                village.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(ring, UnityEngine.Splines.TangentMode.Linear, true) };
                village.AddComponent<Environment.VillageArea>();
                village.SetActive(true);

                for (int i = 0; i < 300 && (Npcs("Village Guard").Count < AmbientFolk.GuardsPerVillage || AmbientFolk.Count <= AmbientFolk.GuardsPerVillage); i++) EngineHost.Frame();

                Assert.Equal(AmbientFolk.GuardsPerVillage, Npcs("Village Guard").Count);
                Assert.True(AmbientFolk.Count > AmbientFolk.GuardsPerVillage, $"{AmbientFolk.Count} made");
                NpcBrain guard = Npcs("Village Guard")[0];
                Assert.Equal(Faction.Soldier, guard.faction);
                Assert.NotNull(Net.Bodies.NetBody.Of(guard));
                Vector2 off = (Vector2)guard.transform.position - at;
                Assert.True(Mathf.Abs(off.x) < 15f && Mathf.Abs(off.y) < 15f, $"at {guard.transform.position}, outside the village");
            }, newcomer: false);
        }

        /// <summary>In the RP world, which lets threats be, a bandits' camp the host's player is some way off is manned with a band of brigands.</summary>
        [Fact]
        public void ThreatsManABanditCampSomeWayOffTheHostsPlayer()
        {
            RpTests.Village(Port(2), player =>
            {
                Vector2 at = (Vector2)player.transform.position + new Vector2(50f, 0f);
                var camp = new GameObject("Camp");
                camp.transform.position = at;
                camp.SetActive(false);
                var generator = camp.AddComponent<Environment.CampGenerator>();
                generator.camp.kind = Environment.CampKind.Bandits;
                generator.camp.people = 3;
                camp.SetActive(true);

                // The camps are looked for again every fifteen seconds.
                for (int i = 0; i < 300 && Npcs("Brigand").Count < 3; i++) EngineHost.Frame();

                var band = Npcs("Brigand");
                Assert.Equal(3, band.Count);
                Assert.All(band, man => Assert.Equal(Faction.Bandit, man.faction));
                Assert.All(band, man => Assert.True(Vector2.Distance(man.transform.position, at) < 10f, $"at {man.transform.position}"));
                Assert.True(Threats.Count >= 3, $"{Threats.Count} counted");
            }, newcomer: false);
        }

        /// <summary>A closed or open line of points as the scene's splines hold them.</summary>
        private static void Line(GameObject on, bool closed, params Vector2[] points)
        {
            var knots = new System.Collections.Generic.List<Unity.Mathematics.float3>();
            foreach (Vector2 p in points) knots.Add(new Unity.Mathematics.float3(p.x, p.y, 0f));
            on.AddComponent<UnityEngine.Splines.SplineContainer>().Splines = new System.Collections.Generic.List<UnityEngine.Splines.Spline> { new UnityEngine.Splines.Spline(knots, UnityEngine.Splines.TangentMode.Linear, closed) };
        }

        /// <summary>In the RP world the lawman posted at the castle's gate bars it when the clock reaches the night and lifts it at dawn;
        /// spoken to through his gate talk he keeps it barred to a stranger and opens it to a man of the town.</summary>
        [Fact]
        public void TheCastleGatesWardenBarsItAtNightOpensItToATownsmanAndLiftsItAtDawn()
        {
            RpTests.Village(Port(3), player =>
            {
                var clock = new GameObject("World Clock").AddComponent<World.WorldClock>();
                Assert.True(clock.Jump(clock.MinutesUntil(12, 0)));
                // The castle, its bailey and the bailey's west wall with a gate in the middle, as the scene holds them.
                Vector2 c = (Vector2)player.transform.position + new Vector2(30f, 0f);
                new GameObject("SasovCastle").transform.position = c;
                var wall = new GameObject("Castle wall");
                wall.SetActive(false);
                Line(wall, false, c + new Vector2(-10f, -10f), c + new Vector2(-10f, 10f));
                var stone = wall.AddComponent<Environment.CastleWall>();
                stone.gates.Add(new Environment.CastleWall.Gate { at = 0.5f, width = 2f });
                var bailey = new GameObject("Bailey");
                bailey.SetActive(false);
                Line(bailey, true, c + new Vector2(-10f, -10f), c + new Vector2(10f, -10f), c + new Vector2(10f, 10f), c + new Vector2(-10f, 10f));
                bailey.AddComponent<Environment.CastleArea>().walls.Add(stone);
                wall.SetActive(true);
                bailey.SetActive(true);
                Vector2 gate = c + new Vector2(-10f, 0f);
                var guard = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = gate + new Vector2(2.5f, 0f), Facing = Vector2.left });
                guard.faction = Faction.Soldier;
                // Posted there as the castle's watch posts its men, with a post of his own where he stands; else the
                // post of the watch's captain, laid at the castle's middle once the watch is made, became his.
                HomePost post = guard.gameObject.AddComponent<HomePost>();
                post.At = guard.transform.position;
                post.Range = 30f;

                // The town's gate is looked for every thirty seconds.
                GateWarden.Kept kept = null;
                for (int i = 0; i < 600 && kept == null; i++)
                {
                    EngineHost.Frame();
                    kept = GateWarden.WardedBy(guard);
                }
                Assert.NotNull(kept);
                Assert.True(Vector2.Distance(gate, kept.middle) < 0.01f, $"the gate at {kept.middle}");
                Assert.False(kept.Barred);

                Assert.True(clock.Jump(clock.MinutesUntil(22, 0)));
                for (int i = 0; i < 200 && !kept.Barred; i++) EngineHost.Frame();
                Assert.True(kept.Barred, "not barred at night");

                // The stranger outside asks to be let in and is not.
                player.transform.position = gate + new Vector2(-1.5f, 0f);
                GateTalk talk = guard.GetComponentInChildren<GateTalk>();
                Assert.NotNull(talk);
                talk.OnInteractionBegin();
                Assert.True(talk.Interactable);
                talk.Interact(player, 0);
                for (int i = 0; i < 40; i++) EngineHost.Frame();
                Assert.Empty(kept.passers);
                Assert.True(kept.Barred, "opened to a stranger");

                // Taken into the town by the host's own command, he asks again and the warden lifts the bar.
                Assert.True(Net.Chat.ChatNet.Typed("/faction add " + Net.Roster.Local.Name + " sasov", Net.Chat.ChatChannel.Say));
                for (int i = 0; i < 20 && !GateWarden.Friend(player, "sasov"); i++) EngineHost.Frame();
                Assert.True(GateWarden.Friend(player, "sasov"));
                talk.OnInteractionBegin();
                talk.Interact(player, 0);
                for (int i = 0; i < 200 && kept.Barred; i++) EngineHost.Frame();
                Assert.False(kept.Barred, "not opened to a townsman");

                // He goes off without passing; the night's bar goes up again, and comes off in the morning.
                player.transform.position = gate + new Vector2(-20f, 0f);
                for (int i = 0; i < 200 && !kept.Barred; i++) EngineHost.Frame();
                Assert.True(kept.Barred, "not barred again");
                Assert.True(clock.Jump(clock.MinutesUntil(7, 0)));
                for (int i = 0; i < 200 && kept.Barred; i++) EngineHost.Frame();
                Assert.False(kept.Barred, "not lifted at dawn");
            }, newcomer: false);
        }

        /// <summary>A hands routine that is done at once - the sheathed sword put away - frees the hands at once, so the holster key straight after draws it again.</summary>
        [Fact]
        public void TheHandsAreFreeAsSoonAsTheSwordIsPutAway()
        {
            Boot();
            PlayerMovement player = SpawnLocal(Vector2.zero);
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            WeaponPickup sword = bag.CurrentWeaponHeld;
            Assert.NotNull(sword);

            InputState.Tap(Core.Controls.Key(Core.Control.Holster));
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.Null(bag.CurrentWeaponHeld);
            Assert.False(bag.HandsBusy);

            InputState.Tap(Core.Controls.Key(Core.Control.Holster));
            for (int i = 0; i < 10; i++) EngineHost.Frame();
            Assert.Same(sword, bag.CurrentWeaponHeld);
            Assert.False(bag.HandsBusy);
        }

        /// <summary>An NPC slain falls and thinks no more: it neither chases nor strikes from the ground.</summary>
        [Fact]
        public void ASlainNpcFallsAndThinksNoMore()
        {
            Boot();
            var brain = (NpcBrain)Net.Bodies.BodySpawner.SpawnNpc(new NpcSpec { Mode = BodyMode.Local, At = new Vector2(2f, 0f), Facing = Vector2.left });
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            brain.GetComponent<Damagable>().Kill();
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.False(brain.enabled);
        }

        /// <summary>Hosts a brawl under these rules in this process, the data folder's mods on, and hands the host's player to <paramref name="play"/> once the picker is up.</summary>
        private static void Brawl(int port, string rules, string data, System.Action<PlayerMovement> play)
        {
            string was = System.Environment.GetEnvironmentVariable("GAME_DATA");
            System.Environment.SetEnvironmentVariable("GAME_DATA", data);
            EngineHost.FixedFrameTime = 0.1f;
            try
            {
                EngineHost.Boot(Assembly.Load("Program"), Start.Scenes);
                ModeArgs.Current = ModeArgs.Parse(new[] { "game", "-host", "-mode", "brawl", "-rules", rules }, out string error);
                Assert.Null(error);
                Assert.True(ModeFlow.BeginHost(GameModes.Find("brawl"), false, (ushort)port, 16));
                var watch = System.Diagnostics.Stopwatch.StartNew();
                while (!(ModeFlow.Stage == FlowStage.Playing && PlayerMovement.Local != null) && watch.Elapsed.TotalSeconds < 60) EngineHost.Frame();
                Assert.True(PlayerMovement.Local != null, rules + ": the host reached " + ModeFlow.Stage);
                Assert.Equal(rules, Modes.Brawl.ArenaRules.Current.Id);
                play(PlayerMovement.Local);
            }
            finally
            {
                ModeFlow.Leave();
                for (int i = 0; i < 50 && ModeFlow.Online; i++) EngineHost.Frame();
                System.Environment.SetEnvironmentVariable("GAME_DATA", was);
            }
        }

        /// <summary>The things in the body's five slots.</summary>
        private static System.Collections.Generic.List<Component> Slots(PlayerMovement body)
        {
            var bag = body.GetComponentInChildren<CharacterInventory>();
            var held = new System.Collections.Generic.List<Component>();
            for (int slot = 0; slot < CharacterInventory.WeaponSlotCount; slot++)
                if (bag.InSlot(slot) is Component thing && thing != null) held.Add(thing);
            return held;
        }

        /// <summary>A brawler who picks a crossbow and carries a heater shield gets both from the catalog: the crossbow in his hands, the shield in a slot.</summary>
        [Fact]
        public void ABrawlerWhoPicksACrossbowAndAShieldHoldsBoth()
        {
            Brawl(Port(5), "ffa", System.IO.Directory.CreateTempSubdirectory("game-").FullName, player =>
            {
                var pick = Modes.Brawl.Loadouts.Fresh(0);
                pick.Weapon = System.Array.IndexOf(Modes.Brawl.BrawlKit.Weapons, "Crossbow");
                pick.Carried[0] = Modes.Brawl.BrawlKit.ShieldCode(System.Array.IndexOf(Modes.Brawl.BrawlKit.Shields, "HeaterShield"));
                Modes.Brawl.BrawlMode.Pick(pick);
                for (int i = 0; i < 100 && !(Slots(PlayerMovement.Local).Exists(t => t.GetComponentInChildren<Shield>(true) != null)); i++) EngineHost.Frame();

                var bag = PlayerMovement.Local.GetComponentInChildren<CharacterInventory>();
                Assert.IsType<CrossbowWeapon>(bag.CurrentWeaponHeld?.GetComponentInChildren<ProceduralWeapon>(true));
                Assert.Contains(Slots(PlayerMovement.Local), t => t.GetComponentInChildren<Shield>(true) != null);
            });
        }

        /// <summary>In a hosted siege of a mod's, with its shop of kits, the host who takes up the Crossbowman's kit is armed with its crossbow.</summary>
        [Fact]
        public void TheSiegeShopsCrossbowmanKitArmsItsBuyer()
        {
            string data = System.IO.Directory.CreateTempSubdirectory("game-").FullName;
            string mod = System.IO.Path.Combine(data, "Mods", "gatehold");
            System.IO.Directory.CreateDirectory(mod);
            System.IO.File.WriteAllText(System.IO.Path.Combine(mod, "mod.json"), @"{ ""id"": ""gatehold"", ""title"": ""Gate hold"", ""version"": ""1.0"",
  ""sieges"": [ { ""name"": ""hold"", ""attackers"": [ { ""name"": ""Peasants"", ""weapon"": ""thing/Pitchfork"" } ],
    ""kits"": [ { ""title"": ""Militiaman"", ""weapon"": ""Spear"" }, { ""title"": ""Crossbowman"", ""weapon"": ""Crossbow"", ""carried"": [ ""Pavise"" ] } ] } ] }");
            System.IO.File.WriteAllText(System.IO.Path.Combine(data, "mods-on.json"), @"{ ""on"": [ ""gatehold"" ] }");
            Brawl(Port(6), "gatehold/hold", data, player =>
            {
                Modes.Brawl.BrawlMode.Pick(Modes.Brawl.Loadouts.Fresh(0));
                Assert.True(Modes.Brawl.SiegeShop.Active);
                Modes.Brawl.SiegeShop.Ask(1);
                Assert.Equal(1, Modes.Brawl.SiegeShop.MyWorn);
                WeaponPickup held = null;
                for (int i = 0; i < 100 && !((held = PlayerMovement.Local?.GetComponentInChildren<CharacterInventory>().CurrentWeaponHeld)?.GetComponentInChildren<ProceduralWeapon>(true) is CrossbowWeapon); i++) EngineHost.Frame();

                Assert.IsType<CrossbowWeapon>(held?.GetComponentInChildren<ProceduralWeapon>(true));
            });
        }

        /// <summary>In the RP world, which lets threats be, the guard posts the host's player comes near are manned from the garrison's kits: men-at-arms on the ground and crossbowmen on the wall walk, each armed.</summary>
        [Fact]
        public void ThreatsManAGarrisonWithItsSoldiersAndCrossbowmen()
        {
            RpTests.Village(Port(4), player =>
            {
                Vector2 at = (Vector2)player.transform.position + new Vector2(30f, 0f);
                var wall = new GameObject("Wall Walk").AddComponent<Environment.Platform>();
                wall.height = 3f;
                wall.width = 2f;
                wall.line.Add(at + new Vector2(-6f, 8f));
                wall.line.Add(at + new Vector2(6f, 8f));
                foreach (Vector2 post in new[] { at, at + new Vector2(0f, 8f) })
                {
                    var guard = new GameObject("Guard Post");
                    guard.SetActive(false);
                    guard.transform.position = post;
                    GuardPost kept = guard.AddComponent<GuardPost>();
                    kept.tier = GuardPost.Tier.Soldier;
                    kept.count = 2;
                    guard.SetActive(true);
                }

                for (int i = 0; i < 300 && (Npcs("Man-at-Arms").Count < 2 || Npcs("Crossbowman").Count < 2); i++) EngineHost.Frame();

                Assert.Equal(2, Npcs("Man-at-Arms").Count);
                Assert.Equal(2, Npcs("Crossbowman").Count);
                Assert.All(Npcs("Man-at-Arms"), man => Assert.Equal(Faction.Soldier, man.faction));
                Assert.All(Npcs("Crossbowman"), man => Assert.IsType<CrossbowWeapon>(man.GetComponentInChildren<CharacterInventory>().CurrentWeaponHeld?.GetComponentInChildren<ProceduralWeapon>(true)));
                Assert.All(Npcs("Man-at-Arms"), man => Assert.NotNull(man.GetComponentInChildren<CharacterInventory>().CurrentWeaponHeld));
            }, newcomer: false);
        }

        /// <summary>A palisade gate's bar lifted off comes into the lifter's arms as the bar log; carried off, put down and taken up again, and brought back, it is laid across again and the gate is barred.</summary>
        [Fact]
        public void AGatesBarLiftedCarriedAndSetBackBarsItAgain()
        {
            Boot();
            // A palisade with a barred gate, as the scene holds one.
            var wall = new GameObject("Palisade");
            wall.SetActive(false);
            Line(wall, false, new Vector2(60f, 0f), new Vector2(68f, 0f));
            Environment.Fence fence = wall.AddComponent<Environment.Fence>();
            fence.style = Environment.Fence.Style.Palisade;
            fence.palisadeSheet = new Texture2D(1024, 1400);
            var door = new GameObject("Gate");
            door.transform.SetParent(wall.transform, false);
            door.transform.position = new Vector3(64f, 0f, 0f);
            door.AddComponent<Environment.FenceGate>().barred = true;
            wall.SetActive(true);
            Environment.GateBar bar = null;
            for (int i = 0; i < 500 && (bar == null || !bar.Down); i++)
            {
                EngineHost.Frame();
                bar = wall.GetComponentInChildren<Environment.GateBar>(true);
            }
            Assert.True(bar != null && bar.Down, "the gate is not barred to begin with");
            PlayerMovement player = SpawnLocal(new Vector2(64f, -1f));
            CharacterInventory bag = player.GetComponentInChildren<CharacterInventory>();
            for (int i = 0; i < 300 && bag.HandsBusy; i++) EngineHost.Frame();
            if (!bar.CanInteract(player)) player.transform.position = new Vector3(64f, 1f, 0f);
            EngineHost.Frame();

            // Lifted off, the bar is the log in his arms.
            bar.Interact(player, -1);
            EngineHost.Frame();
            Assert.False(bar.Down);
            Assert.NotNull(Environment.BarLogs.Log);
            Assert.Same(Environment.BarLogs.Log, player.Carrying.Load);

            // Carried off.
            Vector2 stood = player.transform.position;
            InputState.Press(Core.Controls.Key(Core.Control.MoveRight));
            for (int i = 0; i < 50; i++) EngineHost.Frame();
            InputState.Release(Core.Controls.Key(Core.Control.MoveRight));
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.True(player.transform.position.x - stood.x > 0.5f, $"carried from {stood} to {(Vector2)player.transform.position}");
            Assert.True(Environment.BarLogs.Carries(player));

            // Put down there, it lies as a log and is taken up again.
            InputState.Tap(Core.Controls.Key(Core.Control.DropWeapon));
            for (int i = 0; i < 3; i++) EngineHost.Frame();
            Assert.False(player.Carrying.Active);
            Environment.GateLog laid = Object.FindAnyObjectByType<Environment.GateLog>();
            Assert.NotNull(laid);
            Assert.True(Vector2.Distance(laid.transform.position, player.transform.position) < 0.5f, $"laid at {(Vector2)laid.transform.position}");
            laid.Interact(player, -1);
            EngineHost.Frame();
            Assert.True(Environment.BarLogs.Carries(player));
            Assert.False(laid.isActiveAndEnabled);

            // Brought back and set across the gate, it bars it again.
            InputState.Press(Core.Controls.Key(Core.Control.MoveLeft));
            for (int i = 0; i < 50; i++) EngineHost.Frame();
            InputState.Release(Core.Controls.Key(Core.Control.MoveLeft));
            for (int i = 0; i < 5; i++) EngineHost.Frame();
            Assert.True(bar.CanInteract(player), $"at {(Vector2)player.transform.position}, lifted at {stood}");
            bar.Interact(player, -1);
            for (int i = 0; i < 100 && !bar.Down; i++) EngineHost.Frame();
            Assert.True(bar.Down, "the gate is not barred again");
            Assert.False(player.Carrying.Active);
        }

        /// <summary>A client of a hosted RP game asks to take up a sack lying at his feet and rolls at once, so his carry cannot take
        /// it when the host grants it: the host has taken it out of the world, and it is laid down again where he is rather than lost.</summary>
        [Fact]
        public void ASackGrantedToAClientWhoseCarryCannotTakeItIsLaidDownAgain()
        {
            int port = Port(10);
            string before = NetTests.BootPlayer();
            using NetTests.GameProcess host = NetTests.StartHost(port, "Bob", "gm");
            try
            {
                NetTests.BesideHal(port, host, 25f);
                PlayerMovement me = PlayerMovement.Local;
                new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
                Heavy sack = Resources.Load<Heavy>("Heavies/Sack");
                Assert.True(me.Carrying.Take(sack));
                InputState.Tap(Core.Controls.Key(Core.Control.DropWeapon));
                Environment.GateLog laid = null;
                Assert.True(NetTests.Frames(() => (laid = Object.FindAnyObjectByType<Environment.GateLog>()) != null, 10), "no sack lies on the client\n" + host.Output);

                laid.Interact(me, -1);
                me.Roll(Vector2.right);
                Assert.True(me.IsRolling);
                Environment.GateLog again = null;
                Assert.True(NetTests.Frames(() => laid == null && (again = Object.FindAnyObjectByType<Environment.GateLog>()) != null, 10),
                    $"the sack is {(laid != null ? "still where it lay" : "gone")}, carried: {me.Carrying.Load}\n" + host.Output);
                Assert.Same(sack, again.Heavy);
                Assert.False(me.Carrying.Active);
            }
            finally
            {
                NetTests.LeavePlayer(before);
            }
        }

        /// <summary>In the RP world a castle's battlemented walls get heaps of stones; a stone taken from one on the wall walk is thrown, and flies.</summary>
        [Fact]
        public void ACastlesWallsGetStoneHeapsAndAStoneTakenFromOneIsThrown()
        {
            // The castle's bailey and its wall with a flight of stairs up to its walk, as the scene holds them when it loads.
            void Castle(Scene scene, LoadSceneMode mode)
            {
                if (scene.name != "MainGame") return;
                new GameObject("Wall stairs").AddComponent<Environment.WallStairs>().transform.position = new Vector3(101.5f, -4f, 0f);
                var wall = new GameObject("Castle wall");
                wall.SetActive(false);
                Line(wall, false, new Vector2(100f, -10f), new Vector2(100f, 16f));
                var stone = wall.AddComponent<Environment.CastleWall>();
                stone.kit = new Texture2D(512, 512);
                var bailey = new GameObject("Bailey");
                bailey.SetActive(false);
                Line(bailey, true, new Vector2(100f, -10f), new Vector2(120f, -10f), new Vector2(120f, 16f), new Vector2(100f, 16f));
                bailey.AddComponent<Environment.CastleArea>().walls.Add(stone);
                wall.SetActive(true);
                bailey.SetActive(true);
            }
            SceneManager.sceneLoaded += Castle;
            try
            {
                RpTests.Village(Port(7), player =>
                {
                    Environment.HeavyPile heap = null;
                    for (int i = 0; i < 300 && heap == null; i++)
                    {
                        EngineHost.Frame();
                        heap = Environment.HeavyPile.All.Find(p => p != null && p.heavy != null && p.heavy.name == "Stone");
                    }
                    Assert.NotNull(heap);
                    Assert.True(Environment.HeavyPile.All.Count >= 2, $"{Environment.HeavyPile.All.Count} heaps along 26 units of wall");
                    // Each heap settles onto the wall walk once the wall stands (it looks once a second).
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    while (heap.Raised < 1f && watch.Elapsed.TotalSeconds < 10) EngineHost.Frame();
                    Assert.True(heap.Raised > 1f, $"the heap lies at height {heap.Raised}");

                    // Up on the wall walk by the heap, a stone is taken and thrown.
                    player.transform.position = heap.transform.position;
                    player.TellHeight(heap.Raised);
                    for (int i = 0; i < 5; i++) EngineHost.Frame();
                    Assert.True(heap.CanInteract(player), $"standing at {player.standingHeight}, the heap at {heap.Raised}");
                    heap.Interact(player, -1);
                    Assert.Same(heap.heavy, player.Carrying.Load);
                    Mouse.current.MoveTo(UnityEngine.Camera.main.WorldToScreenPoint(heap.transform.position + new Vector3(-5f, 0f, 0f)));
                    Mouse.current.Press(0);
                    for (int i = 0; i < 20; i++) EngineHost.Frame();
                    Mouse.current.Release(0);
                    for (int i = 0; i < 2; i++) EngineHost.Frame();
                    Assert.False(player.Carrying.Active);
                    Arrow flying = System.Array.Find(Object.FindObjectsByType<Arrow>(FindObjectsSortMode.None), a => a.name.StartsWith("Stone"));
                    Assert.NotNull(flying);
                    Assert.True(flying.blunt);
                });
            }
            finally
            {
                SceneManager.sceneLoaded -= Castle;
            }
        }

        /// <summary>A founded faction's iron-bound chest is lifted, as the faction screen asks it, goes with the man carrying it, and is set down where he puts it down.</summary>
        [Fact]
        public void AFactionsChestIsLiftedAndCarriedOff()
        {
            RpTests.Village(Port(8), player =>
            {
                Interaction.Treasury chest = Interaction.Treasury.Found("lifters", "The lifters", (Vector2)player.transform.position + Vector2.right, player);
                Assert.NotNull(chest);
                Assert.Equal(Storage.ContainerKind.IronBound, chest.Chest.kind);
                Vector2 from = chest.transform.position;

                Net.Items.BountyNet.ChestOp(chest, Net.Items.BountyNet.Op.Lift);
                Assert.True(chest.Carried);
                Assert.Same(Interaction.Treasury.HeavyOf(Storage.ContainerKind.IronBound), player.Carrying.Load);

                InputState.Press(Core.Controls.Key(Core.Control.MoveRight));
                for (int i = 0; i < 80; i++) EngineHost.Frame();
                InputState.Release(Core.Controls.Key(Core.Control.MoveRight));
                for (int i = 0; i < 5; i++) EngineHost.Frame();
                Assert.True(Vector2.Distance(chest.transform.position, player.transform.position) < 0.5f, $"the chest at {(Vector2)chest.transform.position}, its bearer at {(Vector2)player.transform.position}");
                Assert.True(Vector2.Distance(chest.transform.position, from) > 1f, $"the chest went from {from} to {(Vector2)chest.transform.position}");

                InputState.Tap(Core.Controls.Key(Core.Control.DropWeapon));
                for (int i = 0; i < 10 && chest.Carried; i++) EngineHost.Frame();
                Assert.False(chest.Carried);
                Assert.False(player.Carrying.Active);
                Assert.True(Vector2.Distance(chest.State.At, player.transform.position) < 0.5f, $"set down at {chest.State.At}, its bearer at {(Vector2)player.transform.position}");
            });
        }

        /// <summary>A client of a hosted RP game shoulders a sack from a heap of them the host's GM lays beside him: the host grants it and his own body carries it; asked again, the host turns him away, as its copy of him carries the sack already.</summary>
        [Fact]
        public void AClientShouldersASackFromAPileAndTheHostSeesHimCarryIt()
        {
            int port = Port(9);
            string before = NetTests.BootPlayer();
            using NetTests.GameProcess host = NetTests.StartHost(port, "Bob", "gm");
            try
            {
                NetTests.BesideHal(port, host, 25f);
                PlayerMovement me = PlayerMovement.Local;
                new GameObject("Interaction").AddComponent<Interaction.InteractionManager>();
                Assert.Equal("Made thing SackPile at (25.6, -8).", NetTests.AskHost("spawn thing SackPile 25.6 -8", host));
                Environment.HeavyPile heap = null;
                Assert.True(NetTests.Frames(() => (heap = Object.FindAnyObjectByType<Environment.HeavyPile>()) != null, 10), "no heap on the client\n" + host.Output);
                Heavy sack = Resources.Load<Heavy>("Heavies/Sack");
                Assert.Same(sack, heap.heavy);
                float free = me.CurrentMaxSpeed;

                InputState.Tap(Core.Controls.Key(Core.Control.Interact));
                Assert.True(NetTests.Frames(() => me.Carrying.Load == sack, 10), "the sack is not on his shoulder\n" + host.Output);
                System.DateTime kept = System.DateTime.UtcNow.AddSeconds(2);
                NetTests.Frames(() => System.DateTime.UtcNow > kept, 4);
                Assert.Same(sack, me.Carrying.Load);
                Assert.True(me.CurrentMaxSpeed < free * 0.7f, $"speed {free} -> {me.CurrentMaxSpeed}");

                // Asked for another, the host answers that the heap is not his to use now.
                Assert.True(Net.Items.InteractNet.Use(heap, -1, me));
                Assert.True(host.WaitFor("[interact] Bob: gone - SackPile(Clone)", 10), host.Output);
                Assert.Same(sack, me.Carrying.Load);
            }
            finally
            {
                NetTests.LeavePlayer(before);
            }
        }
    }
}
