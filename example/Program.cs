using System;
using LogLib;

namespace Example
{
    /// <summary>
    /// Passes each line read from standard input to the log, until the input ends.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ILog log = new Log(3, "example", "LogLibExample", 2);
            string line;
            while ((line = Console.ReadLine()) != null)
                log.WriteLine(line);
        }
    }
}
