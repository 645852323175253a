// Stand-in for Unity's LowLevel.PlayerLoop: the frame's steps in order, which the game can read and add its own to.
using System;

namespace UnityEngine.LowLevel
{
    /// <summary>One step of the frame: the engine's own (known by its type) or one the game added (its delegate).</summary>
    public struct PlayerLoopSystem
    {
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        /// <summary>
        /// Unity's PlayerLoopSystem also has the native pointer fields updateFunction and
        /// loopConditionFunction, but this stub has neither.
        /// </summary>
        public UpdateFunction updateDelegate;

        public delegate void UpdateFunction();

        public override string ToString()
        {
            return type != null ? type.Name : "<unnamed>";
        }
    }

    /// <summary>The loop <see cref="EngineHost.Frame"/> walks each frame; a loop set here is the one it walks from then on.</summary>
    public class PlayerLoop
    {
        private static PlayerLoopSystem _current = Default();

        public static PlayerLoopSystem GetCurrentPlayerLoop()
        {
            return Copy(_current);
        }

        public static void SetPlayerLoop(PlayerLoopSystem loop)
        {
            _current = Copy(loop);
        }

        internal static PlayerLoopSystem Current
        {
            get { return _current; }
        }

        internal static void Reset()
        {
            _current = Default();
        }

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList != null)
            {
                var list = new PlayerLoopSystem[system.subSystemList.Length];
                for (int i = 0; i < list.Length; i++)
                {
                    list[i] = Copy(system.subSystemList[i]);
                }
                system.subSystemList = list;
            }
            return system;
        }

        private static PlayerLoopSystem Step(Type type)
        {
            return new PlayerLoopSystem { type = type };
        }

        private static PlayerLoopSystem Stage(Type type, params Type[] steps)
        {
            var list = new PlayerLoopSystem[steps.Length];
            for (int i = 0; i < steps.Length; i++)
            {
                list[i] = Step(steps[i]);
            }
            return new PlayerLoopSystem { type = type, subSystemList = list };
        }

        private static PlayerLoopSystem Default()
        {
            // This default lists only a few of the engine's steps in each stage, while Unity's
            // default loop holds many more, so code that looks for a step not named here will not
            // find it in this stub.
            return new PlayerLoopSystem
            {
                type = null,
                subSystemList = new[]
                {
                    Stage(typeof(UnityEngine.PlayerLoop.Initialization),
                        typeof(UnityEngine.PlayerLoop.Initialization.PlayerUpdateTime)),
                    Stage(typeof(UnityEngine.PlayerLoop.EarlyUpdate),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.ExecuteMainThreadJobs),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdatePreloading),
                        typeof(UnityEngine.PlayerLoop.EarlyUpdate.UpdateInputManager)),
                    Stage(typeof(UnityEngine.PlayerLoop.FixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.Physics2DFixedUpdate),
                        typeof(UnityEngine.PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate)),
                    Stage(typeof(UnityEngine.PlayerLoop.PreUpdate),
                        typeof(UnityEngine.PlayerLoop.PreUpdate.NewInputUpdate)),
                    Stage(typeof(UnityEngine.PlayerLoop.Update),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate),
                        typeof(UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate)),
                    Stage(typeof(UnityEngine.PlayerLoop.PreLateUpdate),
                        typeof(UnityEngine.PlayerLoop.PreLateUpdate.ScriptRunBehaviourLateUpdate)),
                    Stage(typeof(UnityEngine.PlayerLoop.PostLateUpdate),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.FinishFrameRendering),
                        typeof(UnityEngine.PlayerLoop.PostLateUpdate.PlayerSendFrameComplete))
                }
            };
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    // The frame's stages and the engine's own steps within them, named as in Unity.

    public struct Initialization
    {
        public struct PlayerUpdateTime
        {
        }
    }

    public struct EarlyUpdate
    {
        public struct ExecuteMainThreadJobs
        {
        }

        public struct UpdatePreloading
        {
        }

        public struct UpdateInputManager
        {
        }
    }

    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate
        {
        }

        public struct Physics2DFixedUpdate
        {
        }

        public struct ScriptRunDelayedFixedFrameRate
        {
        }
    }

    public struct PreUpdate
    {
        public struct NewInputUpdate
        {
        }
    }

    public struct Update
    {
        public struct ScriptRunBehaviourUpdate
        {
        }

        public struct ScriptRunDelayedDynamicFrameRate
        {
        }
    }

    public struct PreLateUpdate
    {
        public struct ScriptRunBehaviourLateUpdate
        {
        }
    }

    public struct PostLateUpdate
    {
        public struct FinishFrameRendering
        {
        }

        public struct PlayerSendFrameComplete
        {
        }
    }
}
