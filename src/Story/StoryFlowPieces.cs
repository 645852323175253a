using System;
using JetBrains.Annotations;
using UnityEngine;

namespace Story
{
    /// <summary>
    ///     What starts a StoryEvent - reports into the event's listener slot (Bind/Unbind);
    ///     ticking pieces additionally tick through the event's Update.
    /// </summary>
    [Serializable]
    public abstract class StoryTrigger : IStoryPiece
    {
        /// <summary>
        /// Not serialized: the binding lives only while the host listens and is rebuilt when it is
        /// enabled again.
        /// </summary>
        [NonSerialized]
        protected StoryEvent Host;

        [NonSerialized]
        Action<StoryTrigger> _sink;

        public bool IsBound => Host != null;
        public virtual bool Ticks => false;

        /// <summary>
        ///     Whether the fact this trigger listens for is true right now - what an event whose
        ///     condition failed keeps checking before it retries. False for triggers that are
        ///     moments rather than facts.
        /// </summary>
        public virtual bool Holds => false;

        public void Bind(StoryEvent host, Action<StoryTrigger> sink)
        {
            // Rebinding unbinds first, so OnUnbind runs for the old host and the trigger never
            // reports to two.
            if (IsBound) Unbind();

            Host = host;
            _sink = sink;

            OnBind();
        }

        public void Unbind()
        {
            if (!IsBound) return;

            // Runs while Host is still set, so subclasses can use it to undo what OnBind did.
            OnUnbind();

            Host = null;
            _sink = null;
        }

        // Called every frame by the host while Ticks is true.
        public virtual void Tick(float dt) { }

        // Called once when the host event starts.
        public virtual void OnHostStart() { }

        protected void Fire()
        {
            try
            {
                // A throw in the event's handling is logged here, so the trigger's own code goes
                // on. Once unbound, firing does nothing.
                _sink?.Invoke(this);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, Host);
            }
        }

        public virtual string Describe() => null;

        public virtual void DrawGizmos(Vector3 owner) { }

        protected abstract void OnBind();
        protected abstract void OnUnbind();
    }

    /// <summary>
    ///     The 'and this is the case' check.
    /// </summary>
    [Serializable]
    public abstract class StoryCondition : IStoryPiece
    {
        public abstract bool Check();

        public virtual string Describe() => null;

        public virtual void DrawGizmos(Vector3 owner) { }

        /// <summary>
        /// No condition always passes.
        /// </summary>
        public static bool Passes([CanBeNull] StoryCondition condition) => condition?.Check() ?? true;
    }
}
