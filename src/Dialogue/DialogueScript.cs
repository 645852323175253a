using Core;
using UnityEngine;

namespace Dialogue;

[CreateAssetMenu(menuName = "Story/Dialogue", fileName = "New Dialogue")]
public class DialogueScript : ScriptableObject
{
    /// <summary>
    ///     A script in another language. Same structure in every one, so choices and commands
    ///     mean what they did in the original; the game's language setting decides which is read.
    /// </summary>
    [System.Serializable]
    public class Translation
    {
        /// <summary>
        /// Matched ignoring case against Loc.Language.
        /// </summary>
        [Tooltip("sk, en - as the game's language setting names them.")]
        public string language;

        public TextAsset file;
    }

    /// <summary>
    ///     A place a conversation in this script starts from.
    /// </summary>
    [System.Serializable]
    public class Entry
    {
        public string node;

        [Tooltip("Who the player talks to there - for picking it, the game doesn't check.")]
        public string with;
    }

    [Tooltip("A text file to read it from. Empty = the text below.")]
    public TextAsset file;

    /// <summary>
    /// A sample for a new asset. It's only read when no file is set and no translation applies.
    /// </summary>
    [TextArea(12, 60)]
    public string source = "=== start ===\nSomeone: \"Hello.\"\n* \"Hello to you.\"\n    Someone: \"Good day, then.\"\n* \"Goodbye.\"\n-> END\n";

    [Tooltip("The script in other languages; the one for the language the game is in is used, the file above otherwise.")]
    public System.Collections.Generic.List<Translation> translations = new();

    /// <summary>
    ///     Quests and anything else its commands name, found by their name - <c>&lt;&lt;quest
    ///     start Mill&gt;&gt;</c> finds the quest asset called Mill here first.
    /// </summary>
    [Tooltip("Quests and anything else its commands name, found by their name - <<quest start Mill>> finds the quest asset called Mill here first.")]
    public System.Collections.Generic.List<Object> references = new();

    [Tooltip("Where its conversations start: one script can hold several, each begun from a different trigger. Offered first wherever a node of it is picked. Set by the Dialogue Studio.")]
    public System.Collections.Generic.List<Entry> entries = new();
    [System.NonSerialized] private DialogueProgram _program;

    /// <summary>
    ///     The text in the game's language: a translation in it if there is one, else the
    ///     English one where the language isn't built, else the file or the source.
    /// </summary>
    public string Text
    {
        get
        {
            var wanted = Loc.Language;
            TextAsset built = null;
            if (translations != null)
                foreach (var translation in translations)
                {
                    if (translation == null || translation.file == null) continue;
                    // The first translation in the wanted language wins.
                    if (string.Equals(translation.language, wanted, System.StringComparison.OrdinalIgnoreCase)) return translation.file.text;
                    // The last English entry is kept as the fallback.
                    if (string.Equals(translation.language, "en", System.StringComparison.OrdinalIgnoreCase))
                        built = translation.file;
                }

            // English stands in only for a language that isn't built. A built language with no
            // translation reads the file or source: "de", not built, with an "en" entry, reads the
            // English text.
            if (built != null && !Loc.IsBuilt(wanted)) return built.text;
            return file != null ? file.text : source;
        }
    }

    /// <summary>
    ///     The compiled conversation the runner plays - built the first time it's asked for, and
    ///     again whenever the language or the studio text's version changes.
    /// </summary>
    public DialogueProgram Program
    {
        get
        {
            // A language switch or a new studio text version rebuilds on the next read.
            if (_program == null || _programLanguage != Loc.Language ||
                _programVersion != StudioText.Version) Compile();
            return _program;
        }
    }

    /// <summary>
    ///     Whether this script has a node called <paramref name="node" />.
    /// </summary>
    public bool HasNode(string node)
    {
        return Program.HasNode(node);
    }

    /// <summary>
    ///     The language the compiled program below's texts were picked for.
    /// </summary>
    [System.NonSerialized] private string _programLanguage;

    /// <summary>
    ///     The studio text's version the program was built for - what makes
    ///     <see cref="Program" /> rebuild itself when it changes.
    /// </summary>
    [System.NonSerialized] private int _programVersion;

    /// <summary>
    ///     Builds the program from <see cref="Text" /> - the built one, the file's, in whatever
    ///     language was asked for.
    /// </summary>
    public DialogueProgram Compile()
    {
        // Recorded first, so Program's check compares against what this build was made for.
        _programLanguage = Loc.Language;
        _programVersion = StudioText.Version;
        var built = Text;
        // Null so the built text is compiled below unless the studio copy is accepted.
        _program = null;

        var studio = StudioText.Script(name, _programLanguage);

        // The Dialogue Studio's copy of this script is played where it fits the built text;
        // otherwise the built text is.
        if (studio != null && studio != built)
        {
            var designed = DialogueCompiler.Compile(studio, name);
            // With words-only checking, the studio copy is measured against the built program;
            // otherwise no built program is passed.
            var words = StudioText.WordsOnly(_programLanguage);
            if (StudioText.Fits(designed,
                    words ? DialogueCompiler.Compile(built, name) : null, words))
                _program = designed;
            else if (!_toldStudio)
            {
                // Logged once per loaded asset, since the flag isn't saved.
                _toldStudio = true;
                Debug.Log(
                    $"[Dialogue] {name}: the studio's script {(designed.HasErrors ? "doesn't compile" : "does more than change words")} - the built one is played");
            }
        }

        if (_program == null) _program = DialogueCompiler.Compile(built, name);

        // Warnings and errors are logged on every compile, so each language switch logs them
        // again.
        foreach (var warning in _program.Warnings) Debug.LogWarning($"[Dialogue] {name}: {warning}", this);
        foreach (var error in _program.Errors) Debug.LogError($"[Dialogue] {name}: {error}", this);
        return _program;
    }

    [System.NonSerialized] private bool _toldStudio;

    /// <summary>
    ///     The asset of type <typeparamref name="T" /> among <see cref="references" /> whose name
    ///     matches <paramref name="objectName" />, ignoring case, or <c>null</c>.
    /// </summary>
    public T Reference<T>(string objectName) where T : Object
    {
        if (string.IsNullOrEmpty(objectName) || references == null) return null;
        foreach (var asset in references)
            if (asset is T typed && string.Equals(asset.name, objectName, System.StringComparison.OrdinalIgnoreCase)) return typed;
        return null;
    }

    /// <summary>
    ///     An edit to the asset's fields drops the compiled program, so the next read of
    ///     <see cref="Program" /> builds it again.
    /// </summary>
    private void OnValidate()
    {
        _program = null;
    }

    /// <summary>
    ///     A hot reload throws static state away without unloading anything, which leaves
    ///     references to old instances of scripts in place - dropping cached programs on
    ///     reload keeps this from pinning every version of itself.
    /// </summary>
    private void OnEnable()
    {
        _program = null;
    }
}
