// Stand-in for the SmartThreadPool library (Amib.Threading), which the package registry does not serve.
// Own code, worked out from what the two programs call: only those members.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Amib.Threading
{
    public delegate object WorkItemCallback(object state);
    public delegate void PostExecuteWorkItemCallback(IWorkItemResult workItemResult);
    public delegate void WorkItemsGroupIdleHandler(IWorkItemsGroup workItemsGroup);

    /// <summary>
    /// Only WhenWorkItemNotCanceled is declared in this stub, while the library's CallToPostExecute
    /// also has Never, WhenWorkItemCanceled and Always.
    /// </summary>
    public enum CallToPostExecute { WhenWorkItemNotCanceled }

    public interface IWorkItemResult<TResult>
    {
        TResult Result { get; }
    }

    public interface IWorkItemResult : IWorkItemResult<object> { }

    public interface IWorkItemsGroup
    {
        string Name { get; set; }
        int Concurrency { get; set; }
        event WorkItemsGroupIdleHandler OnIdle;
        IWorkItemResult QueueWorkItem(WorkItemCallback callback, object state, PostExecuteWorkItemCallback postExecuteWorkItemCallback, CallToPostExecute callToPostExecute);
    }

    public class WIGStartInfo
    {
        public bool DisposeOfStateObjects { get; set; }
    }

    public class STPStartInfo : WIGStartInfo { }

    class WorkItem<TResult>(Func<TResult> callback, object state, bool disposeOfState) : IWorkItemResult<TResult>
    {
        private readonly ManualResetEventSlim _done = new();
        private TResult _result;

        public TResult Result { get { _done.Wait(); return _result; } }

        public void Execute()
        {
            _result = callback();
            _done.Set();
            if (disposeOfState && state is IDisposable disposable)
                disposable.Dispose();
        }
    }

    class WorkItem(WorkItemCallback callback, object state, bool disposeOfState)
        : WorkItem<object>(() => callback(state), state, disposeOfState), IWorkItemResult { }

    public class SmartThreadPool : IDisposable
    {
        /// <summary>
        /// This stub starts a fixed set of 25 threads as soon as the pool starts and takes no
        /// worker limits from STPStartInfo, whereas SmartThreadPool creates its threads as work
        /// arrives, up to a configurable maximum that defaults to 25.
        /// </summary>
        private const int _MAX_WORKER_THREADS = 25;

        // Guards the pool and all its groups.
        internal readonly object Sync = new();

        private readonly Queue<Action> _queue = new();
        private readonly STPStartInfo _stpStartInfo;
        private Thread[] _workers;
        private int _pending; // work items queued or running, in the pool or in its groups
        private bool _shutdown;

        public SmartThreadPool(STPStartInfo stpStartInfo)
        {
            _stpStartInfo = stpStartInfo;
            Start();
        }

        public void Start()
        {
            lock (Sync)
            {
                if (_workers != null)
                    return;
                _workers = new Thread[_MAX_WORKER_THREADS];
                for (int i = 0; i < _workers.Length; i++)
                {
                    _workers[i] = new Thread(Work) { IsBackground = true };
                    _workers[i].Start();
                }
            }
        }

        public IWorkItemResult<TResult> QueueWorkItem<T, TResult>(Func<T, TResult> func, T arg)
        {
            WorkItem<TResult> workItem = new(() => func(arg), arg, _stpStartInfo.DisposeOfStateObjects);
            lock (Sync)
            {
                AddPending();
                Enqueue(workItem.Execute);
            }
            return workItem;
        }

        public IWorkItemsGroup CreateWorkItemsGroup(int concurrency, WIGStartInfo wigStartInfo) => new WorkItemsGroup(this, concurrency, wigStartInfo);

        public void WaitForIdle()
        {
            lock (Sync)
                while (_pending > 0)
                    Monitor.Wait(Sync);
        }

        public void Shutdown()
        {
            lock (Sync)
            {
                _shutdown = true;
                _queue.Clear();
                Monitor.PulseAll(Sync);
            }
            foreach (Thread worker in _workers)
                worker.Join();
        }

        public void Dispose()
        {
            if (!_shutdown)
                Shutdown();
        }

        // Both under Sync: a new work item stays pending until a worker has run it.
        internal void AddPending() => _pending++;

        internal void Enqueue(Action execute)
        {
            _queue.Enqueue(execute);
            Monitor.PulseAll(Sync);
        }

        private void Work()
        {
            while (true)
            {
                Action execute;
                lock (Sync)
                {
                    while (_queue.Count == 0 && !_shutdown)
                        Monitor.Wait(Sync);
                    if (_shutdown)
                        return;
                    execute = _queue.Dequeue();
                }
                execute();
                lock (Sync)
                    if (--_pending == 0)
                        Monitor.PulseAll(Sync);
            }
        }
    }

    class WorkItemsGroup(SmartThreadPool pool, int concurrency, WIGStartInfo wigStartInfo) : IWorkItemsGroup
    {
        private readonly Queue<Action> _waiting = new();
        private int _running;

        public string Name { get; set; }

        public int Concurrency
        {
            get => concurrency;
            set { lock (pool.Sync) { concurrency = value; StartWaiting(); } }
        }

        public event WorkItemsGroupIdleHandler OnIdle;

        // Nothing is canceled here, so WhenWorkItemNotCanceled always calls postExecuteWorkItemCallback.
        public IWorkItemResult QueueWorkItem(WorkItemCallback callback, object state, PostExecuteWorkItemCallback postExecuteWorkItemCallback, CallToPostExecute callToPostExecute)
        {
            WorkItem workItem = new(callback, state, wigStartInfo.DisposeOfStateObjects);
            lock (pool.Sync)
            {
                pool.AddPending();
                _waiting.Enqueue(() =>
                {
                    workItem.Execute();
                    postExecuteWorkItemCallback(workItem);
                    Finished();
                });
                StartWaiting();
            }
            return workItem;
        }

        // Under Sync: hands waiting items to the pool, in order, while fewer than Concurrency run.
        private void StartWaiting()
        {
            while (_running < concurrency && _waiting.Count > 0)
            {
                _running++;
                pool.Enqueue(_waiting.Dequeue());
            }
        }

        private void Finished()
        {
            bool idle;
            lock (pool.Sync)
            {
                _running--;
                StartWaiting();
                idle = _running == 0 && _waiting.Count == 0;
            }
            if (idle)
                OnIdle?.Invoke(this);
        }
    }
}
