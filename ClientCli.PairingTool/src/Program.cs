/*
 * Entry point that passes every argument to CommandParser.execute.
 */
using static ClientCli.CommandParser;

namespace ClientCli
{
    class Program
    {
        private static void Main(string[] args)
        {
            execute(args);
        }
    }
}
