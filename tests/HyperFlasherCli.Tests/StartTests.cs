using System.Collections.Generic;
using System.Linq;
using HyperFlasherCli.Common.Service;
using HyperFlasherCli.FileTransfer.Exception;
using Xunit;

namespace HyperFlasherCli.Tests
{
    public class StartTests
    {
        [Fact]
        public void TerminalSendsTypedCommandsAndShowsTheAnswers()
        {
            using var cart = new Cart();
            using var run = cart.Start("-p hf32 -t");

            run.Type("<FRV>");
            // The cart's answer appears in the program's output.
            run.WaitForOutput("<!FRE0512!>");
            // Typing "q" ends the terminal, and the program exits.
            run.Type("q");

            run.WaitForExit();
            Assert.Equal(new[] { "<FRV>" }, cart.TakeCommands());
        }

        [Fact]
        public void WithoutPortPrintsUsageAndStartsNothing()
        {
            using var cart = new Cart();
            using var run = cart.Start("-f game.vb");

            run.WaitForOutput("Usage");
            run.Type("");

            Assert.Contains("-p <port>", run.WaitForExit());
            Assert.Empty(cart.TakeCommands());
        }

        [Fact]
        public void RetryRepeatsTheLastCommandUntilTheRetriesAreUsedUp()
        {
            using var cart = new Cart();
            var serialConnectionService = new SerialConnectionService();
            serialConnectionService.Connect(cart.Link, 115200);

            serialConnectionService.SendText("<XYZ>");
            // MaxRetries resends succeed, and the next Retry throws.
            for (var i = 0; i < SerialConnectionService.MaxRetries; i++)
            {
                serialConnectionService.Retry();
            }
            Assert.Throws<TooManyRetriesException>(() => serialConnectionService.Retry());
            // SendText resets the count, so one more Retry works.
            serialConnectionService.SendText("<ABC>");
            serialConnectionService.Retry();

            var commands = new List<string>();
            // The commands are gathered over several polls because TakeCommands returns only new
            // lines.
            Assert.True(Cart.Until(() =>
            {
                commands.AddRange(cart.TakeCommands());
                // MaxRetries + 1 sends of XYZ plus two of ABC; with 3 retries that makes 6.
                return commands.Count >= SerialConnectionService.MaxRetries + 3;
            }));
            var expected = Enumerable.Repeat("<XYZ>", SerialConnectionService.MaxRetries + 1).Concat(new[] { "<ABC>", "<ABC>" });
            Assert.Equal(expected, commands);
            serialConnectionService.Disconnect();
        }
    }
}
