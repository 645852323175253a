using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Items;

namespace RP.Jobs
{
  /// The bundled catalogue of errand tales, looked up by id or picked to fit a wish.
  public sealed class JobTales
  {
    /// Parses the bundled catalogue. A row with no kind, an empty id or a
    /// duplicate id does not load.
    public static JobTales Parse(string json)
    {
      var tales = new JobTales();
      if (string.IsNullOrEmpty(json)) return tales;
      JObject root = JObject.Parse(json);
      // A root without a tales array gives an empty catalogue, but text that is not a JSON object
      // still throws from JObject.Parse.
      if (!(root["tales"] is JArray arr)) return tales;
      foreach (JToken t in arr)
      {
        var o = t as JObject;
        if (o == null) continue;
        // A missing kind becomes an empty string, which never parses, so the row is dropped.
        if (!Enum.TryParse((string)o["kind"] ?? "", out JobKind kind)) continue;
        if (kind == JobKind.None) continue;
        var tale = new JobTale
        {
          Id = (string)o["id"] ?? "",
          Kind = kind,
          Roles = Strings(o["roles"]),
          Items = Strings(o["items"]),
          When = (string)o["when"] ?? "",
          Carry = (string)o["carry"] ?? "",
          Offer = (string)o["offer"] ?? "",
          Title = (string)o["title"] ?? "",
          About = (string)o["about"] ?? "",
          Handover = (string)o["handover"] ?? "",
          Thanks = (string)o["thanks"] ?? "",
          Days = (int?)o["days"] ?? -1
        };
        // The first row with an id wins; later rows with that id are dropped, and All keeps file
        // order.
        if (tale.Id.Length == 0 || tales._byId.ContainsKey(tale.Id)) continue;
        tales._all.Add(tale);
        tales._byId[tale.Id] = tale;
      }
      return tales;
    }

    /// The string entries of a JSON array; other tokens are skipped.
    private static string[] Strings(JToken t)
    {
      if (!(t is JArray a)) return Array.Empty<string>();
      var list = new List<string>();
      foreach (JToken v in a)
      {
        if (v.Type == JTokenType.String) list.Add((string)v);
      }
      return list.ToArray();
    }

    public const string File = "errands.json";

    private readonly List<JobTale> _all = new List<JobTale>();
    /// <summary>
    /// Ordinal, so ids match case-sensitively.
    /// </summary>
    private readonly Dictionary<string, JobTale> _byId = new Dictionary<string, JobTale>(StringComparer.Ordinal);

    public System.Collections.Generic.IReadOnlyList<JobTale> All => _all;

    /// The tale with this id, or null when there is none.
    public JobTale Get(string id)
    {
      return !string.IsNullOrEmpty(id) && _byId.TryGetValue(id, out JobTale t) ? t : null;
    }

    /// A random tale that fits the given kind, hand, item and moment. Null when none fit.
    public JobTale Pick(JobKind kind, string role, string item, string when, Random rng)
    {
      var pool = new List<JobTale>();
      foreach (JobTale t in _all)
      {
        if (t.Fits(kind, role, item, when)) pool.Add(t);
      }
      // Every fitting tale is equally likely, and rng is not drawn from when none fit.
      return pool.Count == 0 ? null : pool[rng.Next(pool.Count)];
    }
  }
}
