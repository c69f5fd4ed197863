using System;

namespace StpMemoryLeak
{
    class Program
    {
        static void Main(string[] args)
        {
            TestHost host = new TestHost();

            Console.WriteLine("Start time: {0}", DateTime.Now.ToString());

            host.Start();
        }
    }
}
