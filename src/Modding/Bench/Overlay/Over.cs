using System;
using Newtonsoft.Json.Linq;

namespace Modding.Bench.Overlay
{
    /// <summary>
    /// Where an asset lives: resources/ and the path inside the folder --
    /// resources/GUI/Fonts/X.png is GUI/Fonts/X with the extension png.
    /// </summary>
    public readonly struct Over
    {
        /// <summary>
        /// Ten characters, the same length as "Resources/", which Of relies on when swapping one
        /// for the other.
        /// </summary>
        public const string Folder = "resources/";

        /// <summary>The file, as the asset carries it --  resources/GUI/Fonts/X.png.</summary>
        public readonly string File;
        /// <summary>Resource path, no extension, forward slashes --   GUI/Fonts/X.</summary>
        public readonly string Path;
        public readonly string Ext;
        public readonly OverKind Kind;

        public Over(string file)
        {
            File = file;
            // The first Folder.Length characters are dropped as they are:
            // "resources/GUI/Fonts/X.png" gives "GUI/Fonts/X.png".
            string rel = file.Length > Folder.Length ? file.Substring(Folder.Length) : file;
            // A dot at the very start is not taken as an extension.
            int dot = rel.LastIndexOf('.');
            Path = dot > 0 ? rel.Substring(0, dot) : rel;
            Ext = dot > 0 ? rel.Substring(dot + 1).ToLowerInvariant() : "";
            Kind = OursIndex.KindOf(Ext);
        }

        public static bool IsOver(string file) => file != null && (file.StartsWith(Folder, StringComparison.OrdinalIgnoreCase) || file.StartsWith("Resources/", StringComparison.OrdinalIgnoreCase));
        /// <summary>Accepts both spellings of the folder, so nothing downstream has to.</summary>
        public static Over Of(string file) => new Over(file.StartsWith("Resources/", StringComparison.OrdinalIgnoreCase) ? Folder + file.Substring(Folder.Length) : file);

        /// <summary>
        /// The reverse of the constructor: GUI/Fonts/X with png gives resources/GUI/Fonts/X.png.
        /// </summary>
        public static string FileFor(OursFile ours) => Folder + ours.Path + "." + ours.Ext;
    }
}
