using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Modes
{
    /// <summary>The one sequence every process runs through. Each kind of process
    /// has its own path of stages, and a stage may only be followed by the next one
    /// on that path. Nothing in this class instantiates a prefab, touches the network,
    /// or decides policy.</summary>
    public sealed class FlowMachine
    {
        /// <summary>The current stage. Idle until the process has a world going.</summary>
        public FlowStage Stage { get; private set; } = FlowStage.Idle;

        /// <summary>What this process is doing. Offline from Idle until something begins a session.</summary>
        public FlowKind Kind { get; private set; } = FlowKind.Offline;

        /// <summary>Why the session failed, on the record; null otherwise.</summary>
        public string Error { get; private set; }

        /// <summary>Fires after every accepted stage change, with the stage entered.</summary>
        public event Action<FlowStage> Changed;

        /// <summary>Whether a world is being prepared, served or unwound.</summary>
        public bool Running => Stage != FlowStage.Idle;

        /// <summary>Whether a session is running and this process is not offline.</summary>
        public bool Online => Running && Kind != FlowKind.Offline;

        /// <summary>Whether the destination scene lives in this process: everything but the client.</summary>
        public bool WorldProcess => Kind != FlowKind.Client;

        /// <summary>Whether the process runs a screen. Dedicated serves without one.</summary>
        public bool HasScreen => Kind != FlowKind.Dedicated;

        /// <summary>The stages a process of this kind passes through, in order. A read-only view
        /// of a cached array, so a caller cannot change a process's timeline.</summary>
        public static IReadOnlyList<FlowStage> Path(FlowKind kind) => kind switch
        {
            FlowKind.Host      => HostPath,
            FlowKind.Client    => ClientPath,
            FlowKind.Dedicated => DedicatedPath,
            _                  => OfflinePath,
        };

        /// <summary>Whether the first scene's designer-authored player object should be released
        /// before the session's body is spawned. Offline keeps it; network modes retire it.</summary>
        public static bool RetiresScenePlayer(FlowKind kind, bool canSpawn) => kind switch
        {
            FlowKind.Offline => false,
            FlowKind.Host    => canSpawn,
            _                => true,
        };

        /// <summary>Whether <paramref name="to"/> directly follows <paramref name="from"/> on the path of <paramref name="kind"/>.</summary>
        public static bool Legal(FlowKind kind, FlowStage from, FlowStage to)
        {
            // From Leaving or Failed the only way on is to Idle, so Failed to Failed is refused
            // too.
            if (from == FlowStage.Leaving || from == FlowStage.Failed)
            {
                // From Leaving or Failed the only way on is back to Idle.
                return to == FlowStage.Idle;
            }
            // Leaving and Failed are reachable from any stage but Idle, on any path.
            if (to == FlowStage.Leaving || to == FlowStage.Failed)
            {
                return from != FlowStage.Idle;
            }

            // Otherwise the stages must be adjacent on the kind's path. Starting to Playing is
            // legal for Dedicated but not for Host, which waits between them. Playing to Idle is
            // on no path; End is the way back.
            var path = Path(kind);
            for (int i = 0; i + 1 < path.Count; i++)
            {
                if (path[i] == from && path[i + 1] == to)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Open a session on <paramref name="kind"/>'s path: the first stage after Idle.</summary>
        public bool Begin(FlowKind kind)
        {
            // This is refused while a session runs; End must come first.
            if (Running)
            {
                return false;
            }
            // Kind and Error are set before Set, so Changed handlers already see the new session.
            Kind = kind;
            Error = null;
            // Index 1 is Loading on every path but Client's, where it is Joining.
            Set(Path(kind)[1]);
            return true;
        }

        /// <summary>Move to the next stage. Refused if the stage is not next on this
        /// process's path.</summary>
        public bool Advance(FlowStage next)
        {
            if (!Legal(Kind, Stage, next))
            {
                return false;
            }
            Set(next);
            return true;
        }

        /// <summary>Stop at <see cref="FlowStage.Failed"/> with the reason recorded.</summary>
        public bool Fail(string why)
        {
            // Refused from Idle, Leaving and Failed, so the first failure's reason is the one
            // kept.
            if (!Legal(Kind, Stage, FlowStage.Failed))
            {
                return false;
            }
            Error = string.IsNullOrEmpty(why) ? "It did not work." : why;
            Set(FlowStage.Failed);
            return true;
        }

        /// <summary>Return to a clean, offline Idle.</summary>
        public void End()
        {
            // Error is left as it is until the next Begin. Changed fires only if the stage
            // actually moves.
            Kind = FlowKind.Offline;
            if (Stage != FlowStage.Idle)
            {
                // End skips Legal, so it returns to Idle from any stage.
                Set(FlowStage.Idle);
            }
        }

        /// <summary>
        /// No check here; every caller has already decided the move is allowed. Stage is set before
        /// handlers run, so a throwing handler leaves the change made.
        /// </summary>
        private void Set(FlowStage stage)
        {
            Stage = stage;
            Changed?.Invoke(stage);
        }

        /// <summary>Kind and stage, for the log.</summary>
        public override string ToString()
            => $"{Kind} {Stage}" + (Error != null ? $" ({Error})" : "");

        // --- the stages each kind of process passes through ---

        private static readonly FlowStage[] OfflinePath   = { FlowStage.Idle, FlowStage.Loading, FlowStage.SceneLoaded, FlowStage.Settling, FlowStage.Preparing, FlowStage.Playing };
        /// <summary>
        /// Host is the only path with both Starting and Waiting.
        /// </summary>
        private static readonly FlowStage[] HostPath      = { FlowStage.Idle, FlowStage.Loading, FlowStage.SceneLoaded, FlowStage.Settling, FlowStage.Preparing, FlowStage.Starting, FlowStage.Waiting, FlowStage.Playing };
        private static readonly FlowStage[] DedicatedPath = { FlowStage.Idle, FlowStage.Loading, FlowStage.SceneLoaded, FlowStage.Settling, FlowStage.Preparing, FlowStage.Starting, FlowStage.Playing };
        /// <summary>
        /// A client joins before it loads, and has no Preparing or Starting stage.
        /// </summary>
        private static readonly FlowStage[] ClientPath    = { FlowStage.Idle, FlowStage.Joining, FlowStage.Loading, FlowStage.SceneLoaded, FlowStage.Settling, FlowStage.Waiting, FlowStage.Playing };
    }
}
