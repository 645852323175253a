using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Core;
using static Modding.Mods;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Line = Core.StudioText.Line;

namespace Modding
{
	/// <summary>The words of every language that is not built into the game, and the barks of each language, as mods and resources give them.</summary>
	public sealed class TextBook
	{
		public static void Keys(string json, string file, List<Key> into, HashSet<string> seen)
		{
			JToken root;
			// Unreadable JSON yields no keys and no report.
			try { root = JToken.Parse(json); } catch (JsonReaderException) { return; }

			if (root is not JObject || root["text"] is not JArray rows)
				return;

			foreach (var r in rows)
				if (r is JObject row && row["en"]?.Type == JTokenType.String)
					AddKey((string) row["en"], row["ctx"]?.Type == JTokenType.String ? (string) row["ctx"] : null, file, into, seen);
		}

		/// <summary>One line to be translated, added once for each pair of context and English words.</summary>
		public static void AddKey(string en, string ctx, string file, List<Key> into, HashSet<string> seen)
		{
			if (string.IsNullOrEmpty(en))
				return;

			// An empty context is stored as null, so a row with "ctx": "" and one without a
			// context count as the same key.
			if (string.IsNullOrEmpty(ctx))
				ctx = null;

			// The unit separator keeps the pair unambiguous, so "a" with "bc" and "ab" with "c"
			// stay distinct unless a text itself holds that character.
			if (seen.Add($"{ctx}\u001F{en}"))
				into.Add(new Key {En = en, Ctx = ctx, File = file});
		}

		public int Version { get; private set; }

		public IReadOnlyList<string> Languages => _languages;

		/// <summary>Whether a path is one of a bark's files.</summary>
		public static bool IsBarks(string path) => path != null && path.StartsWith("Barks/", StringComparison.OrdinalIgnoreCase);

		/// <summary>The lines for a language - or null, when there are none.</summary>
		public IReadOnlyList<Line> LinesOf(string language) =>
			language != null && _lines.TryGetValue(language, out var lines) ? lines : null;

		/// <summary>The barks - by the base of their names - for a language: none, when there are no barks for it.</summary>
		public IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>> BarksOf(string language) =>
			language != null && _barks.TryGetValue(language, out var barks) ? (IReadOnlyList<System.Collections.Generic.KeyValuePair<string, string>>) barks : NoBarks;

		/// <summary>The name a language's file gave it, or null.</summary>
		public string NameOf(string language) => language != null && _names.TryGetValue(language, out var name) ? name : null;

		/// <summary>Every letter a language's translations use, in order, worked out once.</summary>
		public string LettersOf(string language)
		{
			// A language with barks but no lines gets "", and nothing is cached for it.
			if (language == null || !_lines.TryGetValue(language, out var lines))
				return "";

			if (_letters.TryGetValue(language, out var letters))
				return letters;

			var found = new SortedSet<char>();

			foreach (var line in lines)
				foreach (var letter in line.To)
					if (char.IsLetter(letter))
						found.Add(letter);

			// SortedSet orders by char code and drops repeats: "Ahoj" and "já" give "Aahjoá".
			return _letters[language] = new string(new List<char>(found).ToArray());
		}

		public void Clear()
		{
			_lines.Clear();
			_names.Clear();
			_letters.Clear();
			_barks.Clear();
			_languages.Clear();
			// Version rises on every clear, so a holder comparing versions can tell that earlier
			// results are gone.
			Version++;
		}

		/// <summary>
		/// The mod's own languages file: a mapping of language code to one, or to each, of its files:
		///     "texts": { "cs": "texts/cs.json", "pl": ["texts/pl.json", "texts/pl-extra.json"] }
		/// A file is a list of lines - { "en": ..., "to": ... } - or an object holding such a list under "text", or its words under "words".
		///
		/// Then the barks under <c>Barks</c> in <paramref name="resources"/>, and each language that has a folder of files under its <c>Text</c>.
		/// </summary>
		public void Load(Mod mod, JObject manifest, string resources)
		{
			var any = false;

			// "texts": null is treated as if it were absent.
			if (manifest?["texts"] is { Type: not JTokenType.Null } texts)
			{
				if (texts is JObject mapping)
					foreach (var property in mapping.Properties())
						any |= LoadLanguage(mod, property);
				else
					mod.Problems.Add("\"texts\" must be { \"cs\": \"texts/cs.json\", ... } - a file of words for each language");
			}

			if (resources is not null)
			{
				var base_ = Path.GetFileName(resources);
				any |= LoadBarks(mod, Path.Combine(resources, "Barks"), $"{base_}/Barks/");

				var text = Path.Combine(resources, "Text");

				if (Directory.Exists(text))
					foreach (var folder in Sorted(Directory.GetDirectories(text)))
					{
						// Code accepts only lower case, so the name is lower-cased before
						// matching.
						var code = Path.GetFileName(folder).ToLowerInvariant();

						// A resources language is only registered here. Its folder must be a valid
						// code and hold a .json file; the files are not read.
						if (Code.IsMatch(code) && Directory.GetFiles(folder, "*.json").Length > 0)
						{
							Known(code);
							any = true;
						}
					}
			}

			// Version rises only when something was loaded.
			if (any)
				Version++;
		}

		private bool LoadLanguage(Mod mod, JProperty given)
		{
			// The code is trimmed and lower-cased, so " CS" is taken as "cs". Messages show the
			// name as given.
			var code = given.Name.Trim().ToLowerInvariant();

			if (!Code.IsMatch(code))
			{
				mod.Problems.Add($"texts: \"{given.Name}\" is not a language code - two or three letters, as \"cs\", \"pl\" or \"de-at\"");
				return false;
			}

			var spots = new List<string>();

			// An empty list falls through to the last branch and is reported.
			if (given.Value is { Type: JTokenType.String })
				spots.Add((string) given.Value);
			else if (given.Value is JArray list && list.Count > 0)
				foreach (var entry in list)
					if (entry.Type == JTokenType.String)
						spots.Add((string) entry);
					else
						mod.Problems.Add($"texts: every file of \"{code}\" must be a file name in quotes");
			else
			{
				mod.Problems.Add($"texts: \"{code}\" must name a file of words, or a list of them");
				return false;
			}

			var loaded = false;

			// Each file is tried on its own, so one bad file does not stop the rest. The result is
			// true when at least one file was read, even if that file had row problems.
			foreach (var spot in spots)
				try
				{
					Add(code, Read(File.ReadAllText(mod.File(spot)), spot, mod.Problems));
					loaded = true;
				}
				catch (ModProblem problem) { mod.Problems.Add($"texts \"{code}\": {problem.Message}"); }
				catch (Exception error) { mod.Problems.Add($"texts \"{code}\": {spot} can't be read - {error.Message}"); }

			return loaded;
		}

		/// <summary>The barks under <paramref name="barks"/>: <c>&lt;code&gt;/&lt;base&gt;.json</c>, each checked and then kept for its language.</summary>
		private bool LoadBarks(Mod mod, string barks, string shown)
		{
			if (!Directory.Exists(barks))
				return false;

			var any = false;

			foreach (var folder in Sorted(Directory.GetDirectories(barks)))
			{
				var code = new DirectoryInfo(folder).Name.ToLowerInvariant();

				if (!Code.IsMatch(code))
				{
					mod.Problems.Add($"{shown}{new DirectoryInfo(folder).Name}: not a language code - two or three letters, as \"sk\" or \"cs\"");
					continue;
				}

				foreach (var file in Sorted(Directory.GetFiles(folder, "*.json")))
				{
					var base_ = Path.GetFileNameWithoutExtension(file);
					var json = File.ReadAllText(file);
					// A file that fails the check is reported and not kept at all.
					var problem = CheckBarks(json);

					if (problem != null)
						mod.Problems.Add($"{shown}{new DirectoryInfo(folder).Name}/{base_}.json: {problem}");
					else
					{
						AddBarks(code, base_, json);
						any = true;
					}
				}
			}

			return any;
		}

		/// <summary>What is wrong with a file of barks - or null, when it is an object with <c>barks</c>, each one with a <c>situation</c> and its <c>lines</c>.</summary>
		public static string CheckBarks(string json)
		{
			JToken root;

			try { root = JToken.Parse(json); }
			catch (JsonReaderException error) { return $"a mistake on line {error.LineNumber}, near column {error.LinePosition}"; }

			if (root is not JObject || root["barks"] is not JArray barks)
				return "must be { \"barks\": [ ... ] }, as ours are";

			// Only the first bad bark is reported, and the lines inside a bark are not checked.
			for (var i = 0; i < barks.Count; i++)
				if (barks[i] is not JObject bark || bark["situation"]?.Type != JTokenType.String || bark["lines"] is not JArray)
					return $"#{i + 1} needs a \"situation\" and \"lines\": [ ... ]";

			return null;
		}

		/// <summary>One file of a language's barks - the base of its name and its contents.</summary>
		public void AddBarks(string language, string name, string json)
		{
			// Barks alone make a language known, even though LinesOf stays null for it.
			Known(language);

			if (!_barks.TryGetValue(language, out var barks))
				_barks[language] = barks = new List<System.Collections.Generic.KeyValuePair<string, string>>();

			barks.Add(new System.Collections.Generic.KeyValuePair<string, string>(name, json));
		}

		/// <summary>Add one language's lines and, when the file names it, what the language is called.</summary>
		public void Add(string language, Pack pack)
		{
			Known(language);

			// A later file's name replaces an earlier one, but a blank name keeps the earlier one.
			if (!string.IsNullOrWhiteSpace(pack.Name))
				_names[language] = pack.Name.Trim();

			if (!_lines.TryGetValue(language, out var lines))
				_lines[language] = lines = new List<Line>();

			// Lines are appended in read order, and repeats are kept.
			lines.AddRange(pack.Lines);
			// The lines changed, so the cached letters are dropped and LettersOf works them out
			// again.
			_letters.Remove(language);
		}

		private void Known(string language)
		{
			// Contains is case-sensitive, unlike the dictionaries, so callers must pass codes
			// already lower-cased. Languages keeps the order in which codes were first seen, and
			// built-in ones are never listed.
			if (!Core.Loc.IsBuilt(language) && !_languages.Contains(language))
				_languages.Add(language);
		}

		/// <summary>
		/// A file may be written as a list of rows, or as:
		///     { "name": "Отечественная", "words": { "English": "Russian", ... } }
		///     { "name": "Отечественная", "text": [ { "en": "English", "ctx": "optional, same as the game's", "to": "Russian", ... } ] }
		/// </summary>
		public static Pack Read(string json, string file, List<string> problems)
		{
			JToken root;

			try { root = JToken.Parse(json); }
			catch (JsonReaderException error) { throw new ModProblem($"{file} has a mistake on line {error.LineNumber}, near column {error.LinePosition}"); }

			var pack = new Pack();

			// A bare list is the rows form, with no name.
			if (root is JArray none)
			{
				Rows(none, file, pack, problems);
				return pack;
			}

			// A root of the wrong shape rejects the whole file, while a bad property or row is
			// only reported and skipped.
			if (root is not JObject it) throw new ModProblem($"{file} must be {{ \"words\": {{ \"English\": \"translation\", ... }} }}");

			foreach (var property in it.Properties())
				switch (property.Name)
				{
					case "name" when property.Value.Type == JTokenType.String: pack.Name = (string) property.Value; break;
					case "name": problems.Add($"{file}: \"name\" must be the language's own name in quotes"); break;

					case "text" when property.Value is JArray rows: Rows(rows, file, pack, problems); break;
					case "text": problems.Add($"{file}: \"text\" must be a list [ {{ \"en\": ..., \"to\": ... }} ]"); break;

					case "words" when property.Value is JObject words:
						foreach (var word in words.Properties())
							if (word.Name.Length > 0 && word.Value.Type == JTokenType.String && ((string) word.Value).Length > 0)
								pack.Lines.Add(new Line { En = word.Name, To = (string) word.Value });
							else
								problems.Add($"{file}: \"{word.Name}\" must be given its words in quotes");
						break;
					case "words": problems.Add($"{file}: \"words\" must be {{ \"English\": \"translation\", ... }}"); break;

					default: problems.Add($"{file}: \"{property.Name}\" is not read - a file of words has \"name\", \"words\" and \"text\""); break;
				}

			return pack;
		}

		/// <summary>The rows of a file - { "en": ..., "ctx": ..., "to": ... } - into <paramref name="pack"/>.</summary>
		private static void Rows(JArray rows, string file, Pack pack, List<string> problems)
		{
			for (var i = 0; i < rows.Count; i++)
			{
				var en = rows[i] is JObject row && row["en"]?.Type == JTokenType.String ? (string) row["en"] : null;
				// When en is not null, the row is known to be a JObject, so indexing it is safe.
				var to = en != null && rows[i]["to"]?.Type == JTokenType.String ? (string) rows[i]["to"] : null;
				var ctx = en == null ? null : rows[i]["ctx"];

				// The context may be absent or JSON null; any other non-string type rejects the
				// row, as does an empty "en" or "to". Rows are numbered from 1.
				if (string.IsNullOrEmpty(en) || string.IsNullOrEmpty(to) || ctx != null && ctx.Type != JTokenType.String && ctx.Type != JTokenType.Null)
					problems.Add($"{file} #{i + 1}: needs \"en\" and \"to\" in quotes (and \"ctx\" where it is drawn, if one is given)");
				else
					pack.Lines.Add(new Line { En = en, Ctx = ctx?.Type == JTokenType.String ? (string) ctx : null, To = to });
			}
		}

		private static string[] Sorted(string[] paths)
		{
			// Sorting in place with ordinal order makes load order, and with it the order of lines
			// and barks, independent of how the file system lists entries.
			Array.Sort(paths, StringComparer.Ordinal);
			return paths;
		}

		/// <summary>A language's lines, each as it was given.</summary>
		private readonly Dictionary<string, List<Line>> _lines = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>What each language is called - as its own file says.</summary>
		private readonly Dictionary<string, string> _names = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>Every letter a language's own words use, worked out once.</summary>
		private readonly Dictionary<string, string> _letters = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>A language's barks - each one's name and the contents of its file.</summary>
		private readonly Dictionary<string, List<System.Collections.Generic.KeyValuePair<string, string>>> _barks = new(StringComparer.OrdinalIgnoreCase);

		/// <summary>The barks a language has none of - the same empty list, each time.</summary>
		private static readonly System.Collections.Generic.KeyValuePair<string, string>[] NoBarks = Array.Empty<System.Collections.Generic.KeyValuePair<string, string>>();

		/// <summary>Every language not built into the game, that a file mentioned.</summary>
		private readonly List<string> _languages = new();

		/// <summary>2-3 letter language codes, optionally with a region as "pt-br".</summary>
		public static readonly Regex Code = new(@"^[a-z]{2,3}(-[a-z0-9]{2,8})?$");

		/// <summary>A file's words - a language's name, when given, and its lines.</summary>
		public sealed class Pack
		{
			public string Name;
			public readonly List<Line> Lines = new();
		}

		/// <summary>One line to be translated - its words, its context and the file it was read from.</summary>
		public sealed class Key
		{
			public string En;
			public string Ctx;
			public string File;
		}
	}
}
