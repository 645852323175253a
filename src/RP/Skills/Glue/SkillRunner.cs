using Core;
using Net;
using Player;
using UI.Pixel;
using UnityEngine;

namespace RP.Skills.Glue
{
    // Ticks twice a second while the skill set is on: the deciding side keeps every hosted
    // body's guard listener and breath effect current, a client only its own body's. While
    // the skill set is off it lifts the effects.
    sealed class SkillRunner : MonoBehaviour
    {
        const float Step = 0.5f;
        const float PruneEvery = 10f;
        static SkillRunner _instance;
        float _next, _pruneAt;

        public static void Ensure()
        {
            if (_instance != null) return;
            var go = new GameObject("RP Skills");
            // The object survives scene loads; Ensure makes it only once.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<SkillRunner>();
        }

        void Awake()
        {
            // The owner id is set before any Carry, so that effects are added and removed under
            // the same id.
            SkillArms.Owner(gameObject.GetEntityId());
            SkillArms.Hook();
            SkillWorld.LevelRose += Rose;
            SkillWorld.Learned += Learned;
        }
        void OnDestroy()
        {
            SkillWorld.LevelRose -= Rose;
            SkillWorld.Learned -= Learned;
            // Only the live instance clears the slot, so a stray copy's destruction leaves it
            // alone.
            if (_instance == this) _instance = null;
        }

        void Update()
        {
            float now = Time.unscaledTime;
            // Unscaled time keeps the half-second tick running while the game is paused.
            if (now < _next) return;
            _next = now + Step;

            // While the skill set is off, effects are lifted every tick; Drop returns at once when
            // none are on.
            if (!SkillWorld.On) { SkillArms.Drop(); return; }
            SkillWorld.WatchMine();
            if (Authority.Decides)
            {
                SkillWorld.TellChanged(now);
                var all = Roster.All;
                for (int i = 0; i < all.Count; i++)
                {
                    var s = all[i];
                    var body = s?.Body;
                    // Slots with no body or no account are skipped.
                    if (body == null || string.IsNullOrEmpty(s.Account)) continue;
                    SkillArms.Listen(body);
                    SkillArms.Carry(body, SkillWorld.Of(s));
                }
            }
            else
            {
                var body = Roster.Local?.Body;
                if (body != null) SkillArms.Carry(body, SkillWorld.Mine);
            }
            // Destroyed bodies are pruned every 10 seconds.
            if (now >= _pruneAt) { _pruneAt = now + PruneEvery; SkillArms.Prune(); }
        }

        // A level rise pops up, except for the forge and leather trades and on a headless server.
        static void Rose(SkillId skill, int level)
        {
            if (skill == SkillId.Smithing || skill == SkillId.Armouring || skill == SkillId.Leatherwork || Core.Headless.Active) return;
            Popups.Objective(Loc.T("Skills"), Loc.F("{0} rose to {1}", Loc.T(SkillNames.En(skill)), level), true, 0, 0);
        }

        // A newly learned technique pops up, except on a headless server.
        static void Learned(SkillId skill, Technique technique, int level)
        {
            if (Core.Headless.Active) return;
            Popups.Objective(Loc.F("{0} rose to {1}", Loc.T(SkillNames.En(skill)), level), Loc.F("Learned: {0}", Loc.T(Techniques.En(technique))), true, 0, 0);
        }
    }
}
