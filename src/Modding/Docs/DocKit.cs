using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace Modding.Docs {
	/// <summary>
	///
	/// The moddocs commands, shared by every caller so one truth builds all outputs:
	/// Build does everything, Make just assembles, Bundle writes a language's DocBook
	/// into Resources, Standalone writes the self-contained pack folder.
	///
	/// </summary>
	public static class DocKit {
		public const string BundleFolder = "Assets/Resources/ModDocs";
		public const string SiteFolder = "Website/modding";

		public static List<DocBook> Make(string root, int format, List<string> problems, DocDrafts drafts = null, List<string> notes = null) {
			// Ready runs before drafts load or any language is made.
			DocMaker.Ready(root);
			if (drafts == null) {
				drafts = DocDrafts.FromFile(DocDrafts.KeptPack(root));
			}

			// Build and Standalone read LastDrafts.Said after calling Make, so it must be set
			// here.
			LastDrafts = drafts;
			List<DocBook> books = new List<DocBook>();
			// English is always first. Its messages carry no prefix; other languages prefix theirs
			// with their code.
			foreach (string code in Languages(root)) {
				DocMaker maker = new DocMaker(root) {Lang = code, Format = format, Drafts = drafts};
				DocBook book = maker.Make();
				foreach (string left in maker.Problems) {
					problems?.Add((code == "en" ? "" : code + ": ") + left);
				}

				foreach (string said in maker.Notes) {
					notes?.Add((code == "en" ? "" : code + ": ") + said);
				}

				books.Add(book);
			}

			return books;
		}

		public static DocDrafts LastDrafts { get; private set; }

		public static List<string> Languages(string root) {
			// "en" is always present and first, even with no chapters folder. Another folder
			// counts only if it holds at least one .md file, in the order GetDirectories returns.
			List<string> codes = new List<string> {"en"};
			string chapters = Path.Combine(root, "ArtTools/moddocs", "chapters");
			if (Directory.Exists(chapters)) {
				foreach (string folder in Directory.GetDirectories(chapters)) {
					string code = Path.GetFileName(folder);
					if (code != "en" && Directory.GetFiles(folder, "*.md").Length > 0) {
						codes.Add(code);
					}
				}
			}

			return codes;
		}

		public static string Build(string root, int format, List<string> problems, bool bundle = true, bool site = true, DocDrafts drafts = null, List<string> notes = null) {
			List<DocBook> books = Make(root, format, problems, drafts, notes);
			List<string> said = new List<string> {LastDrafts.Said};
			string[] codes = books.ConvertAll(b => b.Lang).ToArray();
			foreach (DocBook book in books) {
				if (bundle) {
					said.Add(Bundle(root, book));
				}

				if (site) {
					// English goes at the site root and other languages in a subfolder. The "../"
					// or "../../" prefix matches that depth.
					string folder = Path.Combine(Path.Combine(root, SiteFolder), book.Lang == "en" ? "" : book.Lang);
					said.Add(book.Lang + " website: " + DocSite.Write(book, folder, Assets(root), Pictures(root), codes, book.Lang == "en" ? "../" : "../../"));
					Markdown(book, folder);
				}
			}

			// Schemas and both llms files are written once, from books[0], which is English.
			if (site && books.Count > 0) {
				string host = Path.Combine(root, "Website");
				said.Add(Schemas(Path.Combine(Path.Combine(root, SiteFolder), "schemas")) + " schemas");
				PutText(Path.Combine(host, "llms.txt"), DocLlms.Index(books[0], DocSchemas.Names));
				PutText(Path.Combine(host, "llms-full.txt"), DocLlms.Everything(books[0]));
				said.Add("llms.txt and llms-full.txt");
			}

			return string.Join("; ", said);
		}

		/// <summary>
		///
		/// Writes every page of the book as a Markdown copy beside the site's pages.
		///
		/// </summary>
		public static void Markdown(DocBook book, string folder) {
			foreach (DocPage page in book.Pages) {
				// A '/' in a page id becomes a nested folder.
				PutText(Path.Combine(folder, page.Id.Replace('/', Path.DirectorySeparatorChar) + ".md"), DocLlms.Copy(book, page));
			}
		}

		/// <summary>
		///
		/// Writes the machine-readable schemas into a folder; returns how many were written.
		///
		/// </summary>
		public static int Schemas(string folder) {
			Directory.CreateDirectory(folder);
			Dictionary<string, JObject> jobs = DocSchemas.All();
			foreach (KeyValuePair<string, JObject> part in jobs) {
				PutText(Path.Combine(folder, part.Key), DocSchemas.Text(part.Value));
			}

			return jobs.Count;
		}

		private static void PutText(string file, string text) {
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// UTF-8 without a byte-order mark.
			Put(file, new System.Text.UTF8Encoding(false).GetBytes(text));
		}

		/// <summary>
		///
		/// The self-contained folder: the English book in the shape the site emits, its
		/// Markdown and plain-text copies, the schemas beside it, and a site/ subfolder
		/// with the site's own css, logo and fonts.
		///
		/// </summary>
		public static string Standalone(string root, int format, string folder, List<string> problems, DocDrafts drafts = null) {
			// Index 0 is the English book.
			DocBook book = Make(root, format, problems, drafts)[0];
			string folder2 = DocSite.Write(book, folder, Assets(root), Pictures(root), new [] {"en"}, "site/");
			Markdown(book, folder);
			PutText(Path.Combine(folder, "llms-full.txt"), DocLlms.Everything(book));
			// Schemas go in the parent of the pack folder. The trailing separator is trimmed
			// first, so "out/pack/" gives "out/schemas" rather than "out/pack/schemas".
			string schemaFolder = Path.Combine(Path.GetDirectoryName(folder.TrimEnd('/', Path.DirectorySeparatorChar)) ?? folder, "schemas");
			Schemas(schemaFolder);
			string host = Path.Combine(root, "Website");
			// Missing source files are skipped without a message.
			foreach (string left in new [] {"css/site.css", "media/brand/logo-1x.png", "media/brand/favicon-64.png"}) {
				CopyOne(Path.Combine(host, left), Path.Combine(folder, "site", left));
			}

			string fonts = Path.Combine(host, "media", "fonts");
			if (Directory.Exists(fonts)) {
				foreach (string left in Directory.GetFiles(fonts)) {
					CopyOne(left, Path.Combine(folder, "site", "media", "fonts", Path.GetFileName(left)));
				}
			}

			return folder2 + "; " + LastDrafts.Said;
		}

		private static void CopyOne(string from, string to) {
			if (!File.Exists(from)) {
				return;
			}

			Directory.CreateDirectory(Path.GetDirectoryName(to));
			File.Copy(from, to, true);
		}

		public static string Assets(string root) {
			return Path.Combine(root, "ArtTools/moddocs", "site");
		}

		public static string Pictures(string root) {
			return Path.Combine(root, "ArtTools/moddocs", "pictures");
		}

		/// <summary>
		///
		/// Writes the pack's bundle: docs.json into the language's folder under
		/// Assets/Resources/ModDocs, and every picture it names that exists into the
		/// shared Pictures folder as .bytes files. Only changed files are rewritten,
		/// so a rebuild that changed nothing dirties nothing.
		///
		/// </summary>
		public static string Bundle(string root, DocBook book) {
			string bundle = Path.Combine(Path.Combine(root, BundleFolder), book.Lang);
			Directory.CreateDirectory(bundle);
			bool newBook = Put(Path.Combine(bundle, "docs.json"), System.Text.Encoding.UTF8.GetBytes(book.Write(Formatting.None)));
			string folder = Path.Combine(Path.Combine(root, BundleFolder), "Pictures");
			Directory.CreateDirectory(folder);
			int made = 0;
			foreach (DocPicture picture in book.Pictures) {
				string source = Path.Combine(Pictures(root), picture.File);
				// Pictures whose source is missing are skipped and not counted. Every language
				// shares one Pictures folder keyed by picture id.
				if (File.Exists(source)) {
					Put(Path.Combine(folder, picture.Id + ".bytes"), File.ReadAllBytes(source));
					made++;
				}
			}

			return book.Lang + " bundle: " + book.Pages.Count + " pages, " + made + " pictures" + (newBook ? "" : " (unchanged)");
		}

		/// <summary>
		///
		/// Writes a file only when its bytes differ; true when it was written.
		///
		/// </summary>
		private static bool Put(string file, byte[] bytes) {
			if (File.Exists(file)) {
				byte[] held = File.ReadAllBytes(file);
				// The length check comes first, so Same never reads past the end of either array.
				if (held.Length == bytes.Length && Same(held, bytes)) {
					return false;
				}
			}

			File.WriteAllBytes(file, bytes);
			return true;
		}

		private static bool Same(byte[] a, byte[] b) {
			for (int i = 0; i < a.Length; i++) {
				if (a[i] != b[i]) {
					return false;
				}
			}

			return true;
		}
	}

}
