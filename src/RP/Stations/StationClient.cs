using System;
using System.Collections.Generic;
using RP.Crafting;
using RP.Items;
using Net.Wire;

namespace RP.Stations
{
    /// <summary>the host's answer to a started recipe that plays as a minigame instead of a plain wait</summary>
    public sealed class MinigameTicket
    {
        /// <summary>the station</summary>
        public ulong Key;
        /// <summary>per start</summary>
        public uint Token;
        /// <summary>the recipe's own id, "" when the client's view does not list it</summary>
        public string Recipe;
        /// <summary>the widget key, FAMILY:variant ("dish:ornate", "impose:octavo")</summary>
        public string Minigame;
        /// <summary>proposed by the host</summary>
        public ulong Seed;
        public float Seconds;
        public int Level;
        public int QualityCap;
        public bool Steel;

        /// <summary>the minigame's template, see TemplateOf</summary>
        public string Template => TemplateOf(Minigame);

        /// <summary>"dish:ornate" - "dish_ornate"; "impose:octavo" - "octavo"; nothing - null</summary>
        public static string TemplateOf(string mg)
        {
            if(string.IsNullOrEmpty(mg)) return null;
            int at = mg.IndexOf(':');
            // Without a colon the whole key is the template.
            if(at < 0) return mg;
            string family = mg.Substring(0, at);
            string name = mg.Substring(at + 1);
            // Only the "dish" family keeps its family name as a prefix; any other family is
            // dropped.
            return family == "dish" ? "dish_" + name : name;
        }
    }

    /// <summary>a trader's terms for haggling, as returned by the host</summary>
    public sealed class HaggleTicket
    {
        public ulong Key;
        /// <summary>for showing the trader</summary>
        public string Trader;
        public string Item;
        public ItemTag Tag;
        public int Worth;
        public int Purse;
        public int MaxPrice;
        public float Shrewd;
        public float Mood;
        /// <summary>the trader's own haggling skill</summary>
        public float Skill;
        public ulong Seed;
    }

    /// <summary>
    /// Player-side mirror of a station: one open view (Key) at a time.
    /// The client never simulates: actions go up as StationRequests, the host answers with the
    /// view again, and the view's version settles which is newer.
    /// </summary>
    public sealed class StationClient
    {
        public readonly ulong Me;
        /// <summary>the client names recipes by their index in this book</summary>
        public readonly RecipeBook Book;
        private readonly IStationLink _link;

        /// <summary>the opening the HUD draws, 0 when none is open</summary>
        public ulong Key { get; private set; }
        public StationView View { get; private set; }

        /// <summary>requests sent whose answers have not arrived</summary>
        public int Pending { get; private set; }

        /// <summary>last answer to anything but a refresh</summary>
        public StationReply LastReply { get; private set; }

        // --------------------------------------------------------------- the bar ------------------------------

        private uint _barToken;          // 0 - no bar is running here
        private ulong _barKey;
        private float _barDone;          // seconds of holding the player put in, capped at Need
        private bool _finishSent;
        private float _retryIn;
        private float _sinceJob;         // seconds since the last packet

        /// <summary>the player's own bar if there is one, else the job's progress extrapolated between packets</summary>
        public float Progress
        {
            get
            {
                JobLine j = View?.Job;
                if(j == null) return 0f;
                // The player's own bar counts only while its token matches the view's job.
                // Otherwise the host's Done is extrapolated at one second per worker per second
                // since the last packet. A Need of zero or less reads as full.
                if(MyJob != null && _barToken == j.Token)
                    return j.Need <= 0 ? 1f : Math.Min(1f, _barDone / j.Need);
                // somebody else's job: extrapolate between packets
                return j.Need <= 0 ? 1f : Math.Min(1f, (j.Done + _sinceJob * Math.Max(1, j.Workers)) / j.Need);
            }
        }

        /// <summary>work the job still owes, in seconds</summary>
        public float SecondsLeft
        {
            get
            {
                JobLine j = View?.Job;
                // Example: Need 10, Progress 0.4, Workers 2 gives 0.6 * 10 / 2 = 3 seconds.
                // Workers below 1 count as 1.
                return j == null ? 0f : Math.Max(0f, (1f - Progress) * j.Need / Math.Max(1, j.Workers));
            }
        }

        private readonly HashSet<byte> _inFlight = new HashSet<byte>();   // request kinds whose answer is still on its way

        /// <summary>true: a request of this kind is already on its way</summary>
        public bool Busy(byte kind) => _inFlight.Contains(kind);

        public event Action<StationNotice> Noticed;
        public event Action<MinigameTicket> MinigameReady;   // the host sent a widget
        public event Action<HaggleTicket> HaggleReady;      // the counter sent her terms
        public event Action<StationReply> Replied;            // every answer
        public event Action<StationPulse> Pulsed;             // every heartbeat, for any station

        /// <summary>the last denial's words, shown on the panel's hint line</summary>
        public string Message = "";
        public float MessageAge;
        private void Say(string words) { Message = words ?? ""; MessageAge = 0; }

        public StationClient(ulong me, RecipeBook book, IStationLink link)
        {
            Me = me;
            Book = book;
            _link = link ?? throw new ArgumentNullException(nameof(link));
        }

        public void Open(ulong key)
        {
            Key = key;
            View = null;
            Message = "";
            _refreshing = false;
            Refresh();
        }

        public void Close()
        {
            Key = 0;
            View = null;
        }

        private bool _refreshing;

        /// <summary>refreshing the own opening's view - one at a time</summary>
        public void Refresh()
        {
            if(Key == 0 || _refreshing) return;
            _refreshing = true;
            // The flag clears on any answer, refused or not. Until an answer arrives, no further
            // refresh goes out.
            Send(StationRequest.Of(StationOp.Refresh, Key), r => { _refreshing = false; });
        }

        private bool Send(StationRequest q, Action<StationReply> then = null)
        {
            // refreshes are exempt from the one-in-flight rule
            if(q.Kind != StationOp.Refresh && _inFlight.Contains(q.Kind)) return false;
            // At most one request per kind is in flight. A second one is dropped and Send returns
            // false, so the void actions lose it without any sign.
            if(q.Kind != StationOp.Refresh) _inFlight.Add(q.Kind);
            Pending++;
            _link.Send(q, r =>
            {
                Pending = Math.Max(0, Pending - 1);
                _inFlight.Remove(q.Kind);
                // Answer runs before the caller's callback, so the callback already sees the new
                // View and LastReply.
                Answer(q, r);
                then?.Invoke(r);
            });
            return true;
        }

        private void Answer(StationRequest q, StationReply r)
        {
            // a heartbeat is not an answer: it only carries the view
            if(q.Kind != StationOp.Refresh) LastReply = r;
            // A view for a station other than the open one is ignored, for example an answer that
            // arrives after Open switched Key.
            if(r.View != null && r.View.Key == Key) Take(r.View);
            if(!r.Ok) Say(StationDeny.Words(r.Reason));
            else
            {
                foreach(ItemStack s in r.Given) Note(new StationNotice { Kind = NoticeKind.Given, Station = q.Key, Item = s.Id, Count = s.Count, Skill = -1 });
                foreach(ItemStack s in r.Dropped) Note(new StationNotice { Kind = NoticeKind.Dropped, Station = q.Key, Item = s.Id, Count = s.Count, Skill = -1 });
            }
            // a refused finish: ask again after a short wait
            if(!r.Ok && q.Kind == StationOp.Finish) { _finishSent = false; _retryIn = 0.5f; }
            // Only a successful finish ends the bar. A refused one keeps it running and arms the
            // half-second retry.
            if(r.Ok && q.Kind == StationOp.Finish) _barToken = 0;
            if(q.Kind == StationOp.Take) Raked(q, r);
            if(r.Ok && q.Kind == StationOp.Start)
            {
                // A minigame takes the place of the bar. Take above may already have started the
                // bar from the reply's view, and the token check keeps that progress from being
                // reset.
                if(!string.IsNullOrEmpty(r.Minigame)) MinigameReady?.Invoke(new MinigameTicket { Key = q.Key, Token = r.Token, Recipe = RecipeAt(q.Recipe), Minigame = r.Minigame, Seed = r.Seed, Seconds = r.Seconds, Level = r.Level, QualityCap = r.QualityCap, Steel = q.Steel });
                else if(r.Seconds > 0 && _barToken != r.Token) StartBar(q.Key, r.Token, 0f);
            }
            // HaggleReady fires only when the reply carries terms. An Ok without terms only
            // updates the view.
            if(r.Ok && q.Kind == StationOp.Haggle && r.HasTerms)
                HaggleReady?.Invoke(new HaggleTicket { Key = q.Key, Trader = View?.Trader ?? "", Item = q.Item, Tag = q.Tag, Worth = r.Worth, Purse = r.Purse, MaxPrice = r.MaxPrice, Shrewd = r.Shrewd, Mood = r.Mood, Skill = r.Skill, Seed = r.Seed });
            Replied?.Invoke(r);
        }

        /// <summary>
        /// Returns "" when there is no view or no listed line has this index.
        /// </summary>
        private string RecipeAt(int index)
        {
            if(View == null) return "";
            foreach(RecipeLine l in View.Recipes) if(l.Index == index) return l.Recipe?.Id ?? "";
            return "";
        }

        /// <summary>seconds a notice stays worth handing out</summary>
        public const double NoticeLife = 10.0;
        public readonly List<StationNotice> Notices = new List<StationNotice>();
        /// <summary>
        /// The shell's Clock wins. Without it, _time advances only through Step.
        /// </summary>
        public double Now => Clock?.Invoke() ?? _time;
        /// <summary>the shell's stopwatch; without one (tests) the client's own clock runs on every Step</summary>
        public Func<double> Clock;
        private double _time;

        // the griddle's own bar: a different token, never confused with the operator's
        private ulong _rakeKey;
        private uint _rakeToken;
        private float _rakeNeed, _rakeDone, _rakeRetry;
        private bool _rakeSent;

        /// <summary>the griddle's bar is running for the open station</summary>
        public bool Raking => _rakeToken != 0 && _rakeKey == Key && Key != 0;
        /// <summary>the griddle job's token (0 none)</summary>
        public uint RakeToken => _rakeToken;
        public float RakeProgress => _rakeNeed <= 0 ? 0f : Math.Min(1f, _rakeDone / _rakeNeed);
        public float RakeLeft => Math.Max(0f, _rakeNeed - _rakeDone);

        /// <summary>the host's note arrived: Heard = this client's own clock</summary>
        private void Note(StationNotice n)
        {
            n.Heard = Now;
            Notices.Add(n);
            // Only the 32 newest notices are kept, and the oldest is dropped first.
            if(Notices.Count > 32) Notices.RemoveAt(0);
            // the griddle's job is gone: the bar stops here too, but only when the notice names this job's token
            if(n.Kind == NoticeKind.Stopped && n.Token != 0 && n.Token == _rakeToken) _rakeToken = 0;
            Noticed?.Invoke(n);
        }

        /// <summary>take all notices younger than NoticeLife and clear the list</summary>
        public int TakeNotices(List<StationNotice> into)
        {
            int n = 0;
            double now = Now;
            // Older notices are not handed out, and they are cleared along with the rest.
            foreach(StationNotice x in Notices) if(now - x.Heard <= NoticeLife) { into.Add(x); n++; }
            Notices.Clear();
            return n;
        }

        // ------------------------------------------------------------ the actions ----------

        public JobLine MyJob =>
            View?.Job != null && (View.Job.Mine || View.Job.Helping) ? View.Job : null;

        /// <summary>
        /// Returns false without a view or line, or while a Start is already in flight.
        /// </summary>
        public bool Begin(RecipeLine line, int[] choices = null, bool steel = false)
        {
            if(View == null || line == null) return false;
            var q = StationRequest.Of(StationOp.Start, Key);
            q.Recipe = line.Index; q.RecipeHash = View.RecipeHash; q.Choices = choices; q.Steel = steel;
            return Send(q);
        }

        /// <summary>the player finished the minigame: the host judges the result</summary>
        public void FinishMinigame(MinigameTicket t, int quality, bool cracked, int flaws, int elapsedMs)
        {
            var q = StationRequest.Of(StationOp.Finish, t.Key);
            // Quality is clamped to 0..100, so 130 is sent as 100 and -5 as 0.
            q.Token = t.Token; q.Quality = Math.Max(0, Math.Min(100, quality));
            q.Cracked = cracked; q.Flaws = flaws; q.ElapsedMs = elapsedMs;
            Send(q);
        }

        /// <summary>
        /// The local bar is cleared before the host answers. If the cancel is refused, the next
        /// view with that job restarts the bar, because its token no longer matches.
        /// </summary>
        public void Cancel(uint token = 0)
        {
            // the given token first, else the own job's, else the griddle's
            uint t = token != 0 ? token : (MyJob != null ? MyJob.Token : (Raking ? _rakeToken : 0u));
            if(t == 0) return;
            // Any token that is not the griddle's clears the operator's bar.
            if(t == _rakeToken) _rakeToken = 0;
            else _barToken = 0;
            var q = StationRequest.Of(StationOp.Cancel, Key);
            q.Token = t;
            Send(q);
        }

        /// <summary>put <paramref name="count"/> of an item into the station</summary>
        public void Load(string item, int count)
        {
            var q = StationRequest.Of(StationOp.Load, Key);
            q.Item = item; q.Count = count;
            Send(q);
        }

        /// <summary>load what a recipe needs: the host resolves the item from the recipe</summary>
        public bool LoadFor(RecipeLine line)
        {
            // False without a view or recipe, or when the view does not allow loading.
            if(View == null || line?.Recipe == null || !View.Loadable) return false;
            var q = StationRequest.Of(StationOp.Load, Key);
            q.Recipe = line.Index; q.RecipeHash = View.RecipeHash;
            return Send(q);
        }

        public void Unload()
        {
            Send(StationRequest.Of(StationOp.Unload, Key));
        }

        public void Tend()
        {
            Send(StationRequest.Of(StationOp.Tend, Key));
        }

        /// <summary>take the job's yield</summary>
        public void Collect(uint token = 0)
        {
            var q = StationRequest.Of(StationOp.Take, Key);
            q.Token = token;
            Send(q);
        }

        public void Sell(string item, int count, ItemTag tag = default)
        {
            var q = StationRequest.Of(StationOp.Sell, Key);
            q.Item = item; q.Count = count; q.Tag = tag;
            Send(q);
        }

        // ---------------------------------------------- haggling -------------------------

        /// <summary>ask the trader for her terms on an item</summary>
        public void OpenHaggle(string item, ItemTag tag = default)
        {
            var q = StationRequest.Of(StationOp.Haggle, Key);
            q.Item = item; q.Tag = tag;
            Send(q);
        }

        /// <summary>settle an agreed price - the host re-validates the terms</summary>
        public void SettleHaggle(HaggleTicket t, int agreedDenars)
        {
            var q = StationRequest.Of(StationOp.Settle, t.Key);
            q.Item = t.Item; q.Tag = t.Tag; q.Agreed = agreedDenars;
            Send(q);
        }

        /// <summary>buy a listed good at its listed price</summary>
        public void Buy(string item, int count)
        {
            var q = StationRequest.Of(StationOp.Buy, Key);
            q.Item = item; q.Count = count;
            Send(q);
        }

        // --------------------------------------------------------------- bar animation --------------------------

        /// <summary>holding feeds the bar; once it is full the finish goes up to the host</summary>
        public void Step(float dt, bool holding)
        {
            // The clocks advance on every Step, even with no bar running.
            MessageAge += dt;
            _sinceJob += dt;
            _time += dt;
            StepRake(dt, holding);
            JobLine j = MyJob;
            if(j == null || _barToken != j.Token) return;   // another client's job: only the host's packets move it
            // Holding adds dt per worker. With two workers a 10 s Need fills in 5 s of holding,
            // and the bar never goes past Need.
            if(holding) _barDone = Math.Min(j.Need, _barDone + dt * Math.Max(1, j.Workers));
            if(!j.Mine) return;                              // a helper: only the owner sends the finish
            if(_retryIn > 0) { _retryIn -= dt; return; }    // a refused finish: wait it out before asking again
            // The 1e-4 slack lets float accumulation that stops just under Need still count as
            // full.
            if(!_finishSent && _barDone >= j.Need - 1e-4f)
            {
                var q = StationRequest.Of(StationOp.Finish, Key);
                q.Token = j.Token;
                // Elapsed is the holding time, not the work: _barDone 10 with Workers 2 sends 5000
                // ms.
                q.ElapsedMs = (int)(_barDone / Math.Max(1, j.Workers) * 1000f);
                // If Send refuses, _finishSent stays false and the finish is tried again on the
                // next Step.
                if(Send(q)) _finishSent = true;
            }
        }

        private void StepRake(float dt, bool holding)
        {
            if(!Raking) return;
            // The griddle's bar gains plain dt. Worker count plays no part here.
            if(holding) _rakeDone = Math.Min(_rakeNeed, _rakeDone + dt);
            if(_rakeRetry > 0) { _rakeRetry -= dt; return; }
            if(_rakeSent || _rakeDone < _rakeNeed - 1e-4f) return;
            var q = StationRequest.Of(StationOp.Take, Key);
            q.Token = _rakeToken;
            if(Send(q)) _rakeSent = true;
        }

        // --------------------------------------------------- events from the host ------------------

        /// <summary>heartbeat packet (kind 160) and notice packets (kind 161)</summary>
        public void OnEvent(byte kind, byte[] payload)
        {
            // The payload must not be null, because its Length is read first.
            var r = new BitReader(payload, 0, payload.Length);
            if(kind == 161)
            {
                foreach(StationNotice n in StationNotice.ReadAll(ref r)) Note(n);
                return;
            }
            // Any kind other than 160 and 161 is ignored.
            if(kind != 160) return;
            var p = StationPulse.Read(ref r);
            // Pulsed fires for every station, before the filter for the open one.
            Pulsed?.Invoke(p);
            if(p.Key != Key || View == null) return;
            // A pulse at the view's version or older patches the job in place. A newer one
            // triggers a refetch instead, and its job data is not applied.
            if(p.Version > View.Version)
            {
                // a newer view exists: fetch it, unless answers are still on their way
                if(Pending == 0) Refresh();
                return;
            }
            // Busy 0 means the station has no job.
            if(p.Busy == 0) View.Job = null;
            else
            {
                StationView v = View;
                // The view's existing JobLine is updated in place, so anything holding it sees the
                // new values.
                JobLine j = v.Job ?? new JobLine();
                j.Actor = p.Busy;
                j.Token = p.Token; j.Recipe = p.Recipe;
                j.Done = p.Done;
                j.Need = p.Need; j.Workers = Math.Max(1, p.Workers);
                // Mine and Helping are recomputed from every pulse, so MyJob follows the host's
                // current owner and helpers.
                j.Mine = p.Busy == Me;
                j.Helping = Array.IndexOf(p.Helpers ?? Array.Empty<ulong>(), Me) >= 0;
                v.Job = j;
            }
            // Extrapolation restarts from the packet's Done.
            _sinceJob = 0;
        }

        /// <summary>a new view: a job of the player's own gets its bar</summary>
        private void Take(StationView v)
        {
            View = v;
            _sinceJob = 0;
            JobLine j = MyJob;
            if(j == null)
            {
                // With no job of the player's own, the bar stops only when the view is of the
                // bar's station.
                if(v.Key == _barKey) { _barToken = 0; }
            }
            else if(_barToken != j.Token && IsTimed(j.Recipe))
                StartBar(v.Key, j.Token, j.Mine ? 0 : j.Done);   // my own job starts from zero; another's continues from its job
        }

        /// <summary>
        /// With no book, or a recipe the book does not know, the recipe counts as timed.
        /// </summary>
        private bool IsTimed(string recipe) => Book?.Get(recipe)?.IsTimed ?? true;

        private void StartBar(ulong key, uint token, float done)
        {
            _barKey = key;
            _barToken = token;
            _barDone = done;
            _finishSent = false;
            _retryIn = 0;
        }

        private void Raked(StationRequest q, StationReply r)
        {
            // A griddle take is told apart from a real take only by Seconds > 0 with nothing given
            // or dropped.
            if(r.Ok && r.Seconds > 0 && r.Given.Count == 0 && r.Dropped.Count == 0)
            {
                // the griddle's reply (Seconds>0, nothing moved): its bar runs here until the host settles
                _rakeKey = q.Key;
                _rakeToken = r.Token;
                _rakeNeed = r.Seconds; _rakeDone = 0; _rakeSent = false; _rakeRetry = 0;
            }
            else if(!r.Ok && r.Reason == "too_fast" && _rakeToken != 0)
            {
                // refused as too fast: ask again after a short wait
                _rakeSent = false; _rakeRetry = 0.5f;
            }
            else if(q.Token == _rakeToken || r.Ok) _rakeToken = 0;   // a completed or rejected takedown ends the player's own bar
        }
    }
}
