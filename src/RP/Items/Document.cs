using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RP.Util;

namespace RP.Items
{
  /// Something written: a note or a book with a title and a body. Sealed copies
  /// carry the hand that sealed them.
  public sealed class Document
  {
    public uint Id;
    public string Title = "";
    public string Body = "";
    public ulong Author;
    public string AuthorName = "";
    public int Day;
    public string Template = "";
    public ulong SealedBy;
    public string SealName = "";
    public bool SealBroken;
    public int Version = 1;
  }

  /// The server's documents: the canonical text behind every note tag. Sealing
  /// bumps the version. Save-friendly (portable JSON, string ids for the full
  /// 64-bit hands).
  public sealed class DocumentStore
  {
    /// Caps on a document: title and body length in characters, and a UTF-8
    /// byte budget for either text.
    public const int TitleMax = 40;
    public const int BodyMax = 600;
    public const int BytesMax = 4096;

    public int Count => _docs.Count;

    /// Cuts a text by the shared rule: newlines normalized to LF, then maxChars
    /// characters, then characters off the end until the UTF-8 budget holds.
    public static string Clip(string s, int maxChars)
    {
      // Newlines are normalized before cutting, so a CRLF pair counts as one character toward
      // maxChars.
      s = (s ?? "").Replace("\r\n", "\n");
      if (s.Length > maxChars) s = s.Substring(0, maxChars);
      // Each UTF-16 char takes at most 3 UTF-8 bytes, so a 600-character body stays within 1800
      // bytes; the byte budget only trims texts longer than 1365 characters.
      while (System.Text.Encoding.UTF8.GetByteCount(s) > BytesMax && s.Length > 0)
        s = s.Substring(0, s.Length - 1);
      return s;
    }

    public Document Create(string title, string body, ulong author, string authorName, int day, string template = "")
    {
      var d = new Document
      {
        Id = _next++,
        Title = Clip(title, TitleMax),
        Body = Clip(body, BodyMax),
        Author = author,
        AuthorName = authorName ?? "",
        Day = day,
        Template = template ?? ""
      };
      _docs[d.Id] = d;
      return d;
    }

    public Document Get(uint id)
    {
      return _docs.TryGetValue(id, out Document d) ? d : null;
    }

    public bool Seal(uint id, ulong sealer, string sealName)
    {
      Document d = Get(id);
      // SealedBy 0 means unsealed; an already sealed document refuses a second seal.
      if (d == null || d.SealedBy != 0) return false;
      d.SealedBy = sealer;
      d.SealName = sealName ?? "";
      // The version rises with the seal, so a copy encoded before sealing carries a lower version.
      d.Version++;
      return true;
    }

    public bool Remove(uint id) => _docs.Remove(id);

    public JObject Snapshot()
    {
      var arr = new JArray();
      foreach (Document d in _docs.Values)
        arr.Add(new JObject
        {
          ["id"] = d.Id,
          ["title"] = d.Title,
          ["body"] = d.Body,
          ["author"] = d.Author.ToString(),
          ["authorName"] = d.AuthorName,
          ["day"] = d.Day,
          ["template"] = d.Template,
          ["sealedBy"] = d.SealedBy.ToString(),
          ["sealName"] = d.SealName,
          ["sealBroken"] = d.SealBroken,
          ["v"] = d.Version
        });
      return new JObject { ["next"] = _next, ["docs"] = arr };
    }

    public void Restore(JObject o)
    {
      _docs.Clear();
      // At least 1 even when next is missing or below 1; the loop below lifts it past every loaded
      // id, e.g. next 3 with a document 7 restores next as 8.
      _next = (uint)System.Math.Max(1, Js.Int(o, "next", 1));
      foreach (JToken t in Js.Arr(o, "docs"))
      {
        // A hand that does not parse restores as 0, and a SealedBy of 0 reads as unsealed.
        var d = new Document
        {
          Id = (uint)Js.Int(t, "id"),
          Title = Js.Str(t, "title"),
          Body = Js.Str(t, "body"),
          Author = ulong.TryParse(Js.Str(t, "author", "0"), out ulong a) ? a : 0,
          AuthorName = Js.Str(t, "authorName"),
          Day = Js.Int(t, "day"),
          Template = Js.Str(t, "template"),
          SealedBy = ulong.TryParse(Js.Str(t, "sealedBy", "0"), out ulong s) ? s : 0,
          SealName = Js.Str(t, "sealName"),
          SealBroken = Js.Bool(t, "sealBroken"),
          Version = Js.Int(t, "v", 1)
        };
        _docs[d.Id] = d;
        if (d.Id >= _next) _next = d.Id + 1;
      }
    }

    /// Wire form:
    ///   VarU id, VarU version, Str title, Str body, VarU author, Str authorName,
    ///   VarS day, Str template, VarU sealedBy, Str sealName, Bool sealBroken.
    public static byte[] Encode(Document d)
    {
      var w = new ByteWriter(64 + (d?.Body?.Length ?? 0) * 2);
      w.VarU(d.Id);
      w.VarU((ulong)d.Version);
      w.Str(d.Title);
      w.Str(d.Body);
      w.VarU(d.Author);
      w.Str(d.AuthorName);
      w.VarS(d.Day);
      w.Str(d.Template);
      w.VarU(d.SealedBy);
      w.Str(d.SealName);
      w.Bool(d.SealBroken);
      return w.ToArray();
    }

    public static Document Decode(byte[] b)
    {
      var r = new ByteReader(b);
      // Reads in exactly the order Encode writes, so a change to one must be made to both. The
      // checked cast throws on an id beyond uint range instead of wrapping.
      return new Document
      {
        Id = checked((uint)r.VarU()),
        Version = (int)r.VarU(),
        Title = r.Str() ?? "",
        Body = r.Str() ?? "",
        Author = r.VarU(),
        AuthorName = r.Str() ?? "",
        Day = (int)r.VarS(),
        Template = r.Str() ?? "",
        SealedBy = r.VarU(),
        SealName = r.Str() ?? "",
        SealBroken = r.Bool()
      };
    }

    private readonly Dictionary<uint, Document> _docs = new Dictionary<uint, Document>();
    private uint _next = 1;
  }
}
