/*
 * Runs the test host on the main thread until Ctrl+C stops it.
 */
using System;
using System.Threading;

namespace StpMemoryLeak
{
    class Program
    {
        static void Main(string[] args)
        {
            TestHost host = new TestHost();

            Console.WriteLine("Start time: {0}", DateTime.Now.ToString());

            ManualResetEventSlim stopped = new ManualResetEventSlim();
            // Setting Cancel keeps the process alive so Stop can drain the pool before Main
            // returns.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; host.Stop(); stopped.Set(); };

            host.Start();
            stopped.Wait();
        }
    }
}
