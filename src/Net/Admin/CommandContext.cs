using Net.Wire;

namespace Net.Admin
{
    /// <summary>Who runs a command: the issuer's name, his roles, and whether it is the server's own console.</summary>
    public struct CommandContext
    {
        public string Issuer;
        public PlayerRoles Roles;
        /// <summary>The operator's console, which may run every command.</summary>
        public bool Console;
    }

    /// <summary>One command's body: the words after its name in, the answer out.</summary>
    public delegate string CommandRun(in CommandContext ctx, System.Collections.Generic.IReadOnlyList<string> args);
}
