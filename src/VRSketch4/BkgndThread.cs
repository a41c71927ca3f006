using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Debug = UnityEngine.Debug;

namespace VRSketch4
{
    public static class BkgndThread
    {
        // Runs 'action' on a new background thread; exceptions are logged, not lost.
        public static Thread Start(ThreadStart action)
        {
            var thread = new Thread(() => Run(action)) { IsBackground = true, Name = "BkgndThread" };
            thread.Start();
            return thread;
        }

        static void Run(ThreadStart action)
        {
            try
            {
                action();
            }
            catch (PlatformNotSupportedException e) when (e.TargetSite?.Name == nameof(Thread.Abort))
            {
                // Thread.CurrentThread.Abort() (e.g. GeomBkgndThread.RShutdown): the thread ends, as in Unity
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        // Computes a value in the background; poll TryGetAnswer() from the main thread.
        public class Compute<T>
        {
            T answer;
            ExceptionDispatchInfo error;
            volatile bool done;

            public Compute(Func<T> func)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        answer = func();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done = true;
                });
            }

            // false while still computing; rethrows here if the computation failed
            public bool TryGetAnswer(out T result)
            {
                result = default(T);
                if (!done)
                    return false;
                error?.Throw();
                result = answer;
                return true;
            }
        }

        // Runs scheduled work in the background, one piece at a time.  Work scheduled while
        // another piece runs waits; a newer Schedule() replaces the waiting one, so that only
        // the most recent request (e.g. the ray of this frame) is computed next.
        // Subclasses keep the results, which the callers read under lock(dispatcher).
        public class Dispatcher
        {
            readonly object sync = new object();
            Action pending;
            bool running;

            public void Schedule(Action action)
            {
                lock (sync)
                {
                    pending = action;
                    if (running)
                        return;
                    running = true;
                }
                ThreadPool.QueueUserWorkItem(_ => RunPending());
            }

            void RunPending()
            {
                while (true)
                {
                    Action action;
                    lock (sync)
                    {
                        action = pending;
                        pending = null;
                        if (action == null)
                        {
                            running = false;
                            return;
                        }
                    }
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }
}
