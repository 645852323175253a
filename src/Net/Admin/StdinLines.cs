using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace Net.Admin
{
    /// <summary>
    /// Admin commands typed into a dedicated server's standard input, read by
    /// one background thread.
    ///
    /// <para><b>Why a thread.</b> <c>Console.In</c> blocks until a line comes -
    /// polled on the main thread, that is a frame that never returns. The
    /// reader thread is the whole answer: the main thread drains whatever has
    /// arrived, sends nothing itself, and hosting is untouched when no line
    /// ever comes.</para>
    ///
    /// <para><b>Bounded.</b> Unread lines pile up; past
    /// <see cref="MostWaiting"/> a line is dropped and counted, never blocked
    /// on.</para>
    /// </summary>
    public sealed class StdinLines : IDisposable
    {
        /// <summary>Most lines held between two ticks.</summary>
        public const int MostWaiting = 256;

        private readonly TextReader _reader;
        private readonly ConcurrentQueue<string> _lines = new ConcurrentQueue<string>();
        private Thread _thread;
        /// <summary>
        /// Both flags cross threads, the reader writing one and the main thread the other, hence
        /// volatile.
        /// </summary>
        private volatile bool _ended;
        private volatile bool _stopped;
        /// <summary>
        /// Incremented with Interlocked on the reader thread and read plainly from the main thread.
        /// </summary>
        private int _dropped;

        /// <summary>
        /// True once the reader has met the end of what it reads. Any reason
        /// counts, not only the stream's end: a stream thrown away
        /// (ObjectDisposedException) or one that refuses the read
        /// (UnauthorizedAccessException) is answered exactly like an end.
        /// </summary>
        public bool Ended => _ended;

        /// <summary>
        /// Why the reader stopped, when it stopped on a problem rather than
        /// the stream's end - so nothing dies unwritten.
        /// </summary>
        public string Problem { get; private set; }

        /// <summary>Lines left out because the main thread stopped taking them.</summary>
        public int Dropped => _dropped;

        public StdinLines(TextReader reader)
        {
            _reader = reader ?? throw new ArgumentNullException(nameof(reader));
        }

        /// <summary>
        /// Begin reading. A second call is a silent no-op: running two
        /// readers over one stream would take every line in turn.
        /// </summary>
        public void Start()
        {
            if (_thread != null)
            {
                return;
            }

            // A background thread does not keep the process alive while ReadLine is blocked.
            _thread = new Thread(Read) { IsBackground = true, Name = "Admin stdin" };
            _thread.Start();
        }

        /// <summary>
        /// Next line if one waits; false when none does. Never blocks.
        /// </summary>
        public bool TryTake(out string line)
        {
            return _lines.TryDequeue(out line);
        }

        private void Read()
        {
            try
            {
                // Checked only between lines. A blocked ReadLine is not interrupted, so Dispose
                // takes effect after the next line or the stream's end.
                while (!_stopped)
                {
                    var line = _reader.ReadLine();
                    if (line == null)
                    {
                        break;
                    }

                    // Only this thread enqueues and the main thread only dequeues, so the queue
                    // never grows past MostWaiting.
                    if (_lines.Count >= MostWaiting)
                    {
                        Interlocked.Increment(ref _dropped);
                    }
                    else
                    {
                        _lines.Enqueue(line);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException
                || e is InvalidOperationException || e is UnauthorizedAccessException
                || e is NotSupportedException)
            {
                // Problem is set before the volatile write of _ended, so whoever sees Ended also
                // sees Problem.
                Problem = e.Message;
            }

            _ended = true;
        }

        public void Dispose()
        {
            // Neither closes the reader nor waits for the thread.
            _stopped = true;
        }

        /// <summary>
        /// Wait for the reader's thread to wind down - tests only (a read
        /// blocked on a live stdin never ends on its own).
        /// </summary>
        public bool WaitEnded(int milliseconds)
        {
            // True at once when reading was never started.
            return _thread == null || _thread.Join(milliseconds);
        }
    }
}
