using Newtonsoft.Json.Linq;

namespace Modding.Bench.Changes
{
    /// <summary>A sheet of patch entries and the file they are kept in.</summary>
    public sealed class PatchSheet
    {
        /// <summary>The file an inline sheet names: the manifest, whose <c>patches</c> are the sheet.</summary>
        public const string Manifest = "mod.json";

        /// <summary>The file the sheet is kept in; <see cref="Manifest"/> for the inline sheet.</summary>
        public string File;

        /// <summary>True when the sheet has changes not yet saved.</summary>
        public bool Unsaved;

        /// <summary>True when the manifest's <c>patches</c> are kept in a wrapped form rather than
        /// as a bare sheet.</summary>
        public bool Wrapped;

        /// <summary>True when this sheet lives in the manifest (<see cref="File"/> is
        /// <see cref="Manifest"/>).</summary>
        public bool Inline => File == Manifest;

        /// <summary>Its entries, as read out of the file.</summary>
        public JArray Entries = new JArray();
    }
}
