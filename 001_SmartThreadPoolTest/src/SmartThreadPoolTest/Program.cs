/*
 * Runs 100 rounds on a SmartThreadPool built from default STPStartInfo, each queuing five jobs
 * that print their argument, sleep one second and return it, then pausing ten seconds, longer than
 * any single job's sleep.
 */
using System;
using Amib.Threading;

namespace SmartThreadPoolTest
{
    class Program
    {
        static SmartThreadPool _smartThreadPool;
        static void Main(string[] args)
        {
            STPStartInfo stpStartInfo = new STPStartInfo();
            _smartThreadPool = new SmartThreadPool(stpStartInfo);
            Console.WriteLine("Starting thread pool");
            for (int i=1; i<=100; i++)
            {
                Console.WriteLine("Iterating");
                for (int j=1; j<=5; j++)
                {
                    Console.WriteLine("creating job " + j);
                    // The queued item's handle is not kept, so the int that SomeFunc returns is
                    // never read here.
                    _smartThreadPool.QueueWorkItem<int, int>(SomeFunc, j);
                }
                Console.WriteLine("waiting");
                System.Threading.Thread.Sleep(10000);
            }
            Console.WriteLine("the end");
 
        }

        public static int SomeFunc(int arg)
        {
            Console.WriteLine(arg);
            System.Threading.Thread.Sleep(1000);
            Console.WriteLine(arg + " done");
            return arg;
        }

    }
}
