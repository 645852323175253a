using System;
using Modding.Graphs;
using UnityEngine;

namespace Modding.Docs
{
    /// <summary>
    /// The Docs book a mod ships on its own (docs.json under its ModDocs folder),
    /// read in the language the game speaks and kept until the language changes:
    /// ModDocs/&lt;Lang&gt;/docs.json, with the one in English to fall back on.
    /// </summary>
    public static class DocBundle
    {
        /// <summary>The mod's drop-in folder.</summary>
        public const string Folder = "ModDocs";

        /// <summary>The file in each language folder.</summary>
        public const string File = "docs";

        /// <summary>Under the folder, where the pictures the book names sit.</summary>
        public const string Pictures = "Pictures";

        private static DocBook _book;
        private static string _lang;
        private static bool _tried;

        /// <summary>The book in the language the game speaks now, or null.</summary>
        public static DocBook Current
        {
            get
            {
                string lang = Language();
                // A miss is cached too. A language with no book is not looked up again until the
                // language changes or Forget is called.
                if (_tried && lang == _lang)
                    return _book;
                _tried = true;
                _lang = lang;
                _book = null;
                // The game's own language first, then English: each miss keeps looking.
                foreach (string folder in lang == "en" ? new[] { "en" } : new[] { lang, "en" })
                {
                    // The path carries no ".json" extension: File is just "docs".
                    string text = Text($"ModDocs/{folder}/{File}");
                    if (text == null)
                        continue;
                    try { _book = DocBook.Read(text); }
                    catch (Exception e)
                    {
                        Debug.LogWarning($"[Docs] {folder}/{File}.json can't be read: {e.Message}");
                        continue;
                    }
                    // Only a book that parses ends the search, so a broken file in the game's
                    // language falls back to English.
                    break;
                }
                return _book;
            }
        }

        /// <summary>Sets the book outright, for the language the game speaks now.</summary>
        public static void Use(DocBook book)
        {
            _book = book;
            // Use(null) clears _tried, so the next Current looks through the folders again.
            _tried = book != null;
            _lang = book != null ? Language() : null;
        }

        /// <summary>Forgets the book, so the folders are looked through again.</summary>
        public static void Forget()
        {
            _book = null;
            // _lang is left as it is; _tried being false is enough to make Current look again.
            _tried = false;
        }

        /// <summary>A picture's own encoded bytes, out of the mod's resources: no
        /// texture is made. Null where there is none.</summary>
        public static byte[] PictureBytes(DocPicture picture)
        {
            if (picture == null || picture.Id == null)
                return null;
            var asset = ModResources.Load<TextAsset>($"{Folder}/{Pictures}/{picture.Id}");
            return asset != null ? asset.bytes : null;
        }

        private static string Text(string path)
        {
            var asset = ModResources.Load<TextAsset>(path);
            return asset != null ? asset.text : null;
        }

        private static string Language()
        {
            try
            {
                string lang = Core.Loc.Language;
                // An empty language or one that throws counts as English.
                return string.IsNullOrEmpty(lang) ? "en" : lang;
            }
            catch (Exception) { return "en"; }
        }
    }
}
