/*
 * Starts a program, or with -c a command line, through X51Compiler in the current folder and
 * echoes its output and error lines until it finishes.
 */
namespace x51_tools
{
    using System;
    using System.Threading;

    class Program
    {
        static void Main(string[] args)
        {
            X51Compiler compiler = new X51Compiler();
            if (args[0] == "-c")
                compiler.ExecuteCommand(args[1], ".");
            else
                compiler.ExecuteFile(args[0], String.Join(" ", args, 1, args.Length - 1), ".");

            bool done = false;
            while (!done)
            {
                // Finished is read before draining, so lines written just before the end are still
                // printed in the last pass.
                done = compiler.Finished();
                string line;
                while ((line = compiler.GetOutputString()) != "")
                    Console.WriteLine(line);
                while ((line = compiler.GetErrorString()) != "")
                    Console.Error.WriteLine(line);
                Thread.Sleep(10);
            }
        }
    }
}
