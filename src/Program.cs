/*
 * Hands the command-line arguments to CliService, then waits for a key press before closing.
 */
using System.Linq;
using HyperFlasherCli.Common.Service;

namespace HyperFlasherCli
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            var cliService = new CliService();

            cliService.ProcessCommand(args.ToList());
            System.Console.ReadKey();
        }
    }
}
