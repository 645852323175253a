using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace RP.Events
{
    /// <summary>
    /// Журнал событий мира: сколько каких идёт, откаты по зонам, когда 👤 появился,
    /// сколько у него было пожаров и что он просил. Снимается и восстанавливается через JSON.
    /// </summary>
    public sealed class EventBook
    {
        /// <summary>
        /// End time of the cooldown per kind and cell. May checks now &lt; end, so a start at 100
        /// with a cooldown of 30 locks that cell until exactly 130.
        /// </summary>
        readonly Dictionary<(EventKind, Vector2Int), double> _cool = new Dictionary<(EventKind, Vector2Int), double>();
        readonly Dictionary<EventKind, int> _now = new Dictionary<EventKind, int>();
        readonly Dictionary<string, double> _came = new Dictionary<string, double>();   // когда 👤 появился в зоне
        readonly Dictionary<string, int> _fires = new Dictionary<string, int>();        // сколько раз уже горело
        readonly Dictionary<string, List<string>> _waiting = new Dictionary<string, List<string>>();   // что просил — по порядку
        /// <summary>
        /// Negative infinity makes now minus _last infinite, so the first event never waits for the
        /// 20 s gap.
        /// </summary>
        double _last = double.NegativeInfinity;

        /// <summary>Сколько событий идёт сейчас (любого вида и любой зоны).</summary>
        public int Running { get { int n = 0; foreach (int v in _now.Values) n += v; return n; } }

        public int RunningOf(EventKind k) => _now.TryGetValue(k, out int n) ? n : 0;

        /// <summary>Можно ли запустить событие этого вида в этой зоне: всего меньше трёх зараз,
        /// этого вида меньше его предела, с прошлого запуска прошло не меньше 20 с
        /// и откат этой зоны для этого вида уже кончился.</summary>
        public bool May(EventKind k, Vector2Int cell, double now)
            => Running < 3 && RunningOf(k) < EventRules.MostOf(k) && now - _last >= 20
               && !(_cool.TryGetValue((k, cell), out double t) && now < t);

        /// <summary>Записать запуск: откат этой зоны пойдёт от СЕЙЧАС.</summary>
        public void Started(EventKind k, Vector2Int cell, double now)
        { _now[k] = RunningOf(k) + 1; _cool[(k, cell)] = now + EventRules.CooldownOf(k); _last = now; }

        /// <summary>
        /// Clamped at zero, so an extra Ended never drives the count negative.
        /// </summary>
        public void Ended(EventKind k) => _now[k] = Math.Max(0, RunningOf(k) - 1);

        /// <summary>Когда 👤 появился в зоне: первый показ ставит время, повтор отдаёт ЕГО ЖЕ.</summary>
        public double CameAt(string account, double now)
        {
            // A null account gets the current time back and nothing is recorded.
            if (account == null) return now;
            if (!_came.TryGetValue(account, out double t)) _came[account] = t = now;
            return t;
        }

        /// <summary>Сколько пожаров уже было у этого 👤.</summary>
        public int FiresOf(string account)
            => account != null && _fires.TryGetValue(account, out int n) ? n : 0;

        public void Fired(string account)
        {
            if (account != null) _fires[account] = FiresOf(account) + 1;
        }

        /// <summary>Записать просьбу (не больше восьми на 👤).</summary>
        public void Keep(string account, string word)
        {
            if (account == null || word == null) return;
            if (!_waiting.TryGetValue(account, out List<string> l)) _waiting[account] = l = new List<string>();
            if (l.Count < 8) l.Add(word);
        }

        /// <summary>Всё, что 👤 просил, разом — по порядку; после этого просьбы забыты.</summary>
        public List<string> TakeWaiting(string account)
        {
            if (account == null || !_waiting.TryGetValue(account, out List<string> l)) return null;
            // The list is removed and handed to the caller, so a later Keep starts a fresh one.
            _waiting.Remove(account);
            return l;
        }

        /// <summary>Снимок: откаты, время появления, пожары и просьбы.</summary>
        public JToken Capture()
        {
            // Times are rounded to one decimal, so a cooldown ending at 130.04 comes back as
            // 130.0.
            JArray o = new JArray();
            foreach (KeyValuePair<(EventKind, Vector2Int), double> kv in _cool)
                o.Add(new JArray((int)kv.Key.Item1, kv.Key.Item2.x, kv.Key.Item2.y, Math.Round(kv.Value, 1)));
            JObject cv = new JObject();
            foreach (KeyValuePair<string, double> kv in _came) cv[kv.Key] = Math.Round(kv.Value, 1);
            JObject ft = new JObject();
            foreach (KeyValuePair<string, int> kv in _fires) ft[kv.Key] = kv.Value;
            JObject wa = new JObject();
            foreach (KeyValuePair<string, List<string>> kv in _waiting) wa[kv.Key] = new JArray(kv.Value);
            return new JObject { ["cool"] = o, ["came"] = cv, ["fires"] = ft, ["waiting"] = wa };
        }

        public void Restore(JToken data)
        {
            // Running counts and the last start time are not in the snapshot, so after a restore
            // every kind counts as idle and the 20 s gap is already open.
            _cool.Clear(); _now.Clear(); _came.Clear(); _fires.Clear(); _waiting.Clear();
            _last = double.NegativeInfinity;
            // Anything other than a JObject leaves the book empty.
            if (!(data is JObject o)) return;
            if (o["cool"] is JArray arr)
                foreach (JToken t in arr)
                    if (t is JArray a && a.Count >= 4)
                        _cool[((EventKind)(int)a[0], new Vector2Int((int)a[1], (int)a[2]))] = (double)a[3];
            if (o["came"] is JObject cv)
                foreach (JProperty p in cv.Properties()) _came[p.Name] = (double)p.Value;
            if (o["fires"] is JObject ft)
                foreach (JProperty p in ft.Properties()) _fires[p.Name] = (int)p.Value;
            // Requests go back through Keep, so each account keeps at most eight and null entries
            // are dropped.
            if (o["waiting"] is JObject wa)
                foreach (JProperty p in wa.Properties())
                    if (p.Value is JArray a) foreach (JToken t in a) Keep(p.Name, (string)t);
        }
    }
}
