namespace Player {
using System;
using System.Collections;
using System.Collections.Generic;
using Dialogue;
using UI.Pixel;
using UnityEngine;
using World;

  /// <summary>Everything the player's character says that is not said at somebody: joining a fight, a
  /// kill, a hard hit, low health, running out of breath, rain, thunder close by and dusk. The clips are
  /// <see cref="Audio.Voices"/>'s own, so the dialogue player and the captioner already know them.</summary>
  public static class PlayerBarks {
    const string Who = "Player";
    /// <summary>Between any two of his, short of an urgent line.</summary>
    const float Between = 6f;
    /// <summary>Before he says the same thing twice.</summary>
    const float Again = 25f;

    static readonly Dictionary<string, float> Last = new Dictionary<string, float>();
    static float _any = float.NegativeInfinity;
    static bool _low;

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, so statics and handlers are reset
    /// even when the domain is not reloaded.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Hook() {
      Last.Clear();
      _any = float.NegativeInfinity;
      _low = false;
      // Each handler is removed before it is added, so running this again never doubles a
      // subscription.
      Damagable.AnyDamaged -= Damaged; Damagable.AnyDamaged += Damaged;
      Damagable.AnyDied -= Died; Damagable.AnyDied += Died;
      Stamina.AnyWinded -= Winded; Stamina.AnyWinded += Winded;
      WeatherSystem.WeatherChanged -= Weather; WeatherSystem.WeatherChanged += Weather;
      WeatherSystem.Struck -= Struck; WeatherSystem.Struck += Struck;
      WorldClock.PeriodChanged -= Period; WorldClock.PeriodChanged += Period;
    }

    static Character Me => PlayerMovement.Local;

    // ----- what he does ---------------------------------------------------

    /// <summary>Called where the player starts a swing, a thrust or a bash, joining a fight.</summary>
    public static void Fight(Character player) {
      if (player != null && player == Me) Say("player_fight", 0.45f);
    }

    static void Damaged(Damagable hit, Character by, float damage) {
      Character me = Me;
      if (hit == null || me == null || hit.Owner != me || !me.IsAlive) return;
      // Below a quarter of max health the low line is tried, and the hurt line is never said. The
      // low line plays once, until health climbs back to a quarter or more. It counts as said only
      // if Say took it, so a refused line is tried again on the next hit.
      if (hit.MaxHealth > 0f && hit.Health / hit.MaxHealth < 0.25f) {
        if (!_low && Say("player_low", 0.5f, true)) _low = true;
        return;
      }
      _low = false;
      // A hurt line needs a hit of at least 12% of max health (12 of 100) and then has a 40%
      // chance.
      if (damage >= hit.MaxHealth * 0.12f && UnityEngine.Random.value < 0.4f) Say("player_hurt", 0.4f);
    }

    /// <summary>A kill of his: the line comes a beat after the victim dies.</summary>
    static void Died(Damagable dead) {
      Character me = Me;
      // His own death is excluded, and so is a kill made after he is down.
      if (dead == null || me == null || dead.Owner == me || dead.LastAttacker != me || !me.IsAlive) return;
      if (UnityEngine.Random.value < 0.5f) Say("player_kill", 0.8f);
    }

    static void Winded(Character who) {
      if (who != null && who == Me && UnityEngine.Random.value < 0.5f) Say("player_winded", 0.3f);
    }

    // ----- what it does to him -------------------------------------------

    static void Weather(WeatherState to) {
      if (to != null && to.rain > 0.3f && Audio.InteriorZone.Current == null && UnityEngine.Random.value < 0.6f)
        Say("player_rain", 2f);
    }

    /// <summary>Only a strike close enough to hear (<see cref="World.WeatherSystem.Struck"/> fires over
    /// the whole map).</summary>
    static void Struck(Vector2 at) {
      Character me = Me;
      // The radius is 60 units, compared as squared distances against 3600.
      if (me != null && ((Vector2)me.transform.position - at).sqrMagnitude < 60f * 60f) Say("player_thunder", 1.2f);
    }

    static void Period(DayPeriod now) {
      if (now == DayPeriod.Dusk && Audio.InteriorZone.Current == null && UnityEngine.Random.value < 0.5f) Say("player_dusk", 1f);
    }

    // ----- saying it ------------------------------------------------------

    static bool Say(string situation, float after, bool urgent = false) {
      float now = Time.time;
      // No lines of his while the arena runs a siege.
      if (Modes.Brawl.ArenaRules.Current?.ModSiege != null) return false;
      // Urgent lines skip the 6-second gap between lines, but not the 25-second wait before
      // repeating the same situation.
      if (Me == null || (!urgent && now - _any < Between)
        || (Last.TryGetValue(situation, out float at) && now - at < Again)) return false;
      Character me = Me;
      string voice = Audio.Voices.VoiceOf(me);
      string line = Barks.OwnLine(situation, Who, said => Audio.Voices.Has(said, voice));
      // Online, a line containing that name is redrawn up to four times.
      for (int i = 0; i < 4 && Net.Authority.Online && line != null && line.Contains("Mikuš"); i++) line = Barks.OwnLine(situation, Who, said => Audio.Voices.Has(said, voice));
      // If the name is still there after the redraws, nothing is said and no timer starts.
      if (Net.Authority.Online && line != null && line.Contains("Mikuš")) return false;
      if (string.IsNullOrEmpty(line)) return false;
      // The timers start when the line is chosen, so a line later dropped in SayLater still counts
      // against both waits.
      Last[situation] = _any = now;
      me.StartCoroutine(SayLater(me, line, voice, after));
      return true;
    }

    static IEnumerator SayLater(Character me, string line, string voice, float after) {
      yield return new WaitForSeconds(after);
      // He may be down, caught in someone's conversation, or have said something else in the
      // meantime: all three are honest reasons not to speak, and none of them is a mistake.
      if (me == null || !me.IsAlive || DialogueManager.InConversation || Audio.Voices.IsSpeaking(me)) yield break;
      var clip = Audio.Voices.Clip(line, voice);
      var player = clip != null ? Audio.Voices.Say(me, clip, 0.9f, 26f) : null;
      // Without a clip the caption gets a length of zero.
      DialogueView.Say(me, line, player != null ? player.Length : 0f);
    }
  }
}
