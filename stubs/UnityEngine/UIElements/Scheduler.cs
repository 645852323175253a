// Stand-in for UI Toolkit's element scheduler: work run on the engine's frames, once or every so many milliseconds, while the element is in a panel.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>Only the plain form is here: the bench passes parameterless delegates, which the timer-state form would make ambiguous.</summary>
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }

        bool isActive { get; }

        void Resume();

        void Pause();

        void ExecuteLater(long delayMs);

        IVisualElementScheduledItem StartingIn(long delayMs);

        IVisualElementScheduledItem Every(long intervalMs);

        IVisualElementScheduledItem Until(Func<bool> stopCondition);

        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        /// <summary>
        /// One static list holds the items of every element in every panel. In Unity, each panel
        /// keeps its own scheduler and runs the due items on its own updates. Here nothing runs
        /// until something calls RunDue.
        /// </summary>
        private static readonly List<ScheduledItem> _live = new List<ScheduledItem>();
        private readonly VisualElement _owner;

        internal Scheduler(VisualElement owner)
        {
            _owner = owner;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            var item = new ScheduledItem(_owner, updateEvent);
            item.Resume();
            return item;
        }

        internal static long Now
        {
            get { return (long)(Time.unscaledTimeAsDouble * 1000.0); }
        }

        internal static void Add(ScheduledItem item)
        {
            if (!_live.Contains(item))
            {
                _live.Add(item);
            }
        }

        internal static void Remove(ScheduledItem item)
        {
            _live.Remove(item);
        }

        internal static void Forget()
        {
            _live.Clear();
        }

        /// <summary>Runs what is due (times in milliseconds of unscaled engine time), for elements that sit in a panel.</summary>
        internal static void RunDue()
        {
            // The check below skips items whose element is not in a panel, but it leaves them in
            // the list. They run once their element is in a panel again and RunDue is called.
            long now = Now;
            foreach (ScheduledItem item in _live.ToArray())
            {
                if (item.element.panel != null && _live.Contains(item))
                {
                    item.Tick(now);
                }
            }
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action _work;
        private long _delay;
        private long _interval;
        private long _duration = -1;
        private Func<bool> _until;
        private long _start;
        private long _last;
        private bool _ran;

        internal ScheduledItem(VisualElement element, Action work)
        {
            this.element = element;
            _work = work ?? throw new ArgumentNullException(nameof(work));
        }

        public VisualElement element { get; }

        public bool isActive { get; private set; }

        public void Resume()
        {
            _start = Scheduler.Now;
            _last = _start;
            _ran = false;
            isActive = true;
            Scheduler.Add(this);
        }

        public void Pause()
        {
            isActive = false;
            Scheduler.Remove(this);
        }

        public void ExecuteLater(long delayMs)
        {
            _delay = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            _delay = delayMs;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            _interval = Math.Max(0L, intervalMs);
            if (_interval == 0)
            {
                _interval = 1;
            }
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            _until = stopCondition;
            return this;
        }

        public IVisualElementScheduledItem ForDuration(long durationMs)
        {
            _duration = durationMs;
            return this;
        }

        internal void Tick(long now)
        {
            if (now - _start < _delay)
            {
                return;
            }
            if (_until != null && _until())
            {
                Pause();
                return;
            }
            if (_duration >= 0 && _ran && now - _start - _delay > _duration)
            {
                Pause();
                return;
            }
            if (_ran && _interval > 0 && now - _last < _interval)
            {
                return;
            }
            _last = now;
            _ran = true;
            if (_interval == 0 && _duration < 0)
            {
                Pause();
            }
            try
            {
                _work();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
