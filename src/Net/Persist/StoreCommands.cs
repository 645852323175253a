/*
 * Registers three commands on the command table, each only if its name is not already taken: save
 * and backup need the admin role, and store needs the Gm role and replies with the store's status.
 * Save and Backup turn the world store's results into reply text.
 */
using System.Collections.Generic;
using Modes;
using Net.Admin;
using Net.Wire;
using UnityEngine;

namespace Net.Persist
{
    /// <summary>
    /// The world store's admin commands. Server-only.
    /// </summary>
    public static class StoreCommands
    {
        public static void Register()
        {
            // An existing entry keeps its handler, so calling Register again neither replaces nor
            // duplicates a command.
            if (!CommandTable.Has("save"))
                CommandTable.Register("save", PlayerRoles.Admin, "save", Save);
            if (!CommandTable.Has("backup"))
                CommandTable.Register("backup", PlayerRoles.Admin, "backup", Backup);
            if (!CommandTable.Has("store"))
                CommandTable.Register("store", PlayerRoles.Gm, "store", (in CommandContext ctx, IReadOnlyList<string> args) => WorldStore.Status());
        }

        static string Save(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (!WorldStore.IsLoaded) return "No world is loaded - nothing saved.";
            // On failure the reply still reports how many characters were queued, alongside the
            // store status.
            if (!WorldStore.SaveEverything(SaveReason.Admin, out var characters))
                return $"The world was NOT saved ({WorldStore.Status()}); {characters} characters queued.";
            // LastSave is read only on the success path.
            var s = WorldStore.LastSave;
            return $"Saving: world save {s.Seq} ({s.Sections} sections, captured in {s.CaptureMs:0.0} ms) and {characters} characters - "
                 + "written in the background (see the log).";
        }

        static string Backup(in CommandContext ctx, IReadOnlyList<string> args)
        {
            // A null result means no world is loaded.
            var to = WorldStore.Backup();
            return to == null ? "No world is loaded - no backup made." : $"Backing up to {to}.";
        }
    }
}
