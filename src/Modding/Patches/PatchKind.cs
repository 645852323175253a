using System;

namespace Modding.Patches
{
    /// <summary>What a patch address names, by its head: thing/, item/, quest/, dialogue/, asset/, RP files, map points, res/.</summary>
    public enum PatchKind
    {
        Thing,
        Item,
        Quest,
        Dialogue,
        Asset,
        Rp,
        Map,
        Res,
        Component,
        Asmdef,
    }

    /// <summary>What a patch key does: sets (None and Set, one op by both names its callers use), adds to a list ("key+"), takes from one ("key-"), or cuts the thing out.</summary>
    public enum PatchOp
    {
        None,
        Set = None,
        Append,
        Take,
        Cut,
    }

    /// <summary>The mod's files a patch value may name: pictures, sounds, texts, and assets found by address.</summary>
    public interface IPatchAssets
    {
        UnityEngine.Object Picture(Newtonsoft.Json.Linq.JToken given, Type want, UnityEngine.Object old);
        UnityEngine.Object Sound(string file);
        UnityEngine.Object Text(string file);
        UnityEngine.Object Link(string address, Type want);
    }
}
