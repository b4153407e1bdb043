// Stand-in for Svelto.Tasks, the task runners: routines stepped once a frame on the physics and
// main-thread schedulers, a runner of its own background thread, and RunFixedStep, which stands
// for one fixed step of the game engine's frame loop.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Svelto.Tasks
{
    public interface IRunner
    {
        void StartCoroutine(IEnumerator task);
    }

    public interface ITaskRoutine
    {
        ITaskRoutine SetEnumeratorProvider(Func<IEnumerator> provider);
        ITaskRoutine SetScheduler(IRunner runner);
        void ThreadSafeStart();
        void Stop();
    }

    public sealed class TaskRunner
    {
        public static readonly TaskRunner Instance = new TaskRunner();

        public ITaskRoutine AllocateNewTaskRoutine()
        {
            return new TaskRoutine();
        }

        private sealed class TaskRoutine : ITaskRoutine
        {
            private Func<IEnumerator> _provider;
            private IRunner           _runner = StandardSchedulers.mainThreadScheduler;
            private volatile object   _runToken;

            public ITaskRoutine SetEnumeratorProvider(Func<IEnumerator> provider)
            {
                _provider = provider;

                return this;
            }

            public ITaskRoutine SetScheduler(IRunner runner)
            {
                _runner = runner;

                return this;
            }

            /// <summary>
            /// Starts a fresh enumerator from the provider; one started before ends.
            /// </summary>
            public void ThreadSafeStart()
            {
                object runToken = new object();

                _runToken = runToken;
                _runner.StartCoroutine(Run(_provider(), runToken));
            }

            public void Stop()
            {
                _runToken = null;
            }

            private IEnumerator Run(IEnumerator task, object runToken)
            {
                while (_runToken == runToken && task.MoveNext())
                {
                    yield return task.Current;
                }
            }
        }
    }

    /// <summary>
    /// Steps each of its running tasks once a frame, on the thread that runs the frame loop.
    /// </summary>
    public sealed class FrameRunner : IRunner
    {
        private readonly List<IEnumerator> _tasks = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator task)
        {
            lock (_tasks) _tasks.Add(task);
        }

        internal void Step()
        {
            IEnumerator[] tasks;

            lock (_tasks) tasks = _tasks.ToArray();

            foreach (IEnumerator task in tasks)
            {
                if (task.MoveNext() == false)
                {
                    lock (_tasks) _tasks.Remove(task);
                }
            }
        }
    }

    /// <summary>
    /// Runs what is scheduled on it on its own background thread, in order, each to its end.
    /// </summary>
    public sealed class MultiThreadRunner : IRunner
    {
        private readonly BlockingCollection<IEnumerator> _queue = new BlockingCollection<IEnumerator>();

        public MultiThreadRunner()
        {
            new Thread(Run) {IsBackground = true, Name = "MultiThreadRunner"}.Start();
        }

        public static void MemoryBarrier()
        {
            Thread.MemoryBarrier();
        }

        public void StartCoroutine(IEnumerator task)
        {
            _queue.Add(task);
        }

        private void Run()
        {
            foreach (IEnumerator task in _queue.GetConsumingEnumerable())
            {
                try
                {
                    while (task.MoveNext())
                    {
                    }
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine(exception);
                }
            }
        }
    }

    public static class StandardSchedulers
    {
        public static readonly FrameRunner       physicScheduler      = new FrameRunner();
        public static readonly FrameRunner       mainThreadScheduler  = new FrameRunner();
        public static readonly MultiThreadRunner multiThreadScheduler = new MultiThreadRunner();

        /// <summary>
        /// One fixed step of the game engine's loop: the frame count moves on, then the physics
        /// scheduler's routines run a step, then the main thread's.
        /// </summary>
        public static void RunFixedStep()
        {
            UnityEngine.Time.frameCount++;

            physicScheduler.Step();
            mainThreadScheduler.Step();
        }
    }

    public static class TaskRunnerExtensions
    {
        public static void ThreadSafeRunOnSchedule(this IEnumerator enumerator, IRunner runner)
        {
            runner.StartCoroutine(enumerator);
        }
    }
}
