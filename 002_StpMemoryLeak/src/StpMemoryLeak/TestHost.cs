/*
 * Repeatedly queues memory-heavy work items into thread-pool work-item groups, each picked at
 * random from ten fixed IDs. Groups are created on first use and cached in a static dictionary
 * keyed by ID. Each work item fills a list with GUID byte arrays, and a post-execute callback
 * prints how many entries it holds. The constructor must run before Start. Start blocks until Stop
 * clears the flag, and Stop then waits for idle, shuts down and disposes the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Amib.Threading;

namespace StpMemoryLeak
{
    public class TestHost
    {
        private const int _MAX_ID_COUNT = 10;

        private readonly object _threadSync = new object();

        /// <summary>
        /// Static, so it is shared by every TestHost. Keys come only from the first ten IDs, which
        /// caps it at ten groups.
        /// </summary>
        private static Dictionary<Guid, IWorkItemsGroup> _workItemGroupList = new Dictionary<Guid, IWorkItemsGroup>();
        /// <summary>
        /// Each constructor appends ten more IDs, but GetWorkItemGroupID reads only indices 0 to 9.
        /// </summary>
        private static List<Guid> _workItemGroupListIDs = new List<Guid>();

        private bool _running = false;

        private static SmartThreadPool _smartThreadPool;
        
        public TestHost()
        {
            STPStartInfo stpStartInfo = new STPStartInfo()
            {
                DisposeOfStateObjects = true
            };

            // Reassigns the static pool, so the most recently constructed instance's pool serves
            // all instances.
            _smartThreadPool = new SmartThreadPool(stpStartInfo);

            // populate ids
            for (int i = 0; i < _MAX_ID_COUNT; i++)
            {
                _workItemGroupListIDs.Add(Guid.NewGuid());
            }
        }

        public void Start()
        {
            Console.WriteLine("Start thread pool");

            // Each loop pass queues one work item, then sleeps 0 to 99 ms, since Next(100)
            // excludes 100.
            _smartThreadPool.Start();

            _running = true;

            while (_running)
            {
                WorkInitializer();

                Random random = new Random();

                int smallSleep = random.Next(100);

                Thread.Sleep(TimeSpan.FromMilliseconds(smallSleep));
            }
        }

        public void Stop()
        {
            _running = false;

            Console.WriteLine("Stop thread pool");

            // Waiting for idle before Shutdown lets queued work items finish instead of being
            // dropped.
            _smartThreadPool.WaitForIdle();

            _smartThreadPool.Shutdown();

            _smartThreadPool.Dispose();

            _smartThreadPool = null;

            Console.WriteLine("Thread pool stopped");
        }
                
        /// <summary>
        /// Retrives an instance of the work item group for a context
        /// </summary>
        /// <param name="contextId"></param>
        /// <returns></returns>
        private IWorkItemsGroup GetWorkItemGroup(Guid contextId, int concurrency)
        {
            IWorkItemsGroup wig = null;

            // Callers hold _threadSync, so this check and the later Add cannot race between
            // WorkInitializer calls.
            if (_workItemGroupList.ContainsKey(contextId))
            {
                wig = _workItemGroupList[contextId];

                // update concurrency (in case we are coming 
                // in the second time around
                wig.Concurrency = concurrency;
            }
            else
            {
                WIGStartInfo wigStartInfo = new WIGStartInfo()
                {
                    DisposeOfStateObjects = true
                };

                // create a new group
                wig = _smartThreadPool.CreateWorkItemsGroup(concurrency, wigStartInfo);
                wig.Name = contextId.ToString();

                _workItemGroupList.Add(contextId, wig);

                // Subscribed only when the group is created, so each group gets one handler.
                wig.OnIdle += new WorkItemsGroupIdleHandler(wig_OnIdle);
            }

            return wig;
        }

        private Guid GetWorkItemGroupID()
        {
            // get a random index for predefined IDs
            Random random = new Random();

            // Returns 0 through 9, matching the ten IDs.
            int index = random.Next(0, _MAX_ID_COUNT); 

            return _workItemGroupListIDs[index];
        }

        private void WorkInitializer()
        {
            // Create the work items
            WorkItemCallback wiBroadcast = new WorkItemCallback(DoWork);
            PostExecuteWorkItemCallback wiPostExecute = new PostExecuteWorkItemCallback(DoWorkPostExecute);

            // Gets an existing group or creates a new one
            IWorkItemsGroup wig = null;

            // Only the lookup or creation is locked; queueing happens outside the lock.
            lock (_threadSync)
            {
                wig = GetWorkItemGroup(GetWorkItemGroupID(), 1);
            }

            // No state object is passed. The post-execute callback is skipped for canceled items.
            wig.QueueWorkItem(wiBroadcast
                , null
                , wiPostExecute
                , CallToPostExecute.WhenWorkItemNotCanceled);
        }

        private object DoWork(object state)
        {
            Console.WriteLine("DoWork called");

            // Random generated buffer size
            Random random = new Random();

            // Between 100 and 99,999 entries of 16 bytes each; for example, 50,000 entries hold
            // 800,000 bytes of payload.
            int bufferSize = random.Next(100, 100000);

            List<byte[]> buffer = new List<byte[]>();

            for (int i = 0; i < bufferSize; i++)
            {
                buffer.Add(Guid.NewGuid().ToByteArray());
            }

            Console.WriteLine("DoWork done");

            return buffer;
        }

        private void DoWorkPostExecute(IWorkItemResult result)
        {
            // Result is the list DoWork returned, which is what makes this cast valid.
            Console.WriteLine("Buff Size: {0}", ((List<byte[]>)result.Result).Count);
        }

        private void wig_OnIdle(IWorkItemsGroup workItemsGroup)
        {
            
        }
    }
}
