/*
 * Tests the SD format: "y" sends FSD and empties the SD folder, "n" sends nothing and leaves the
 * files, and a port that cannot be opened is named with exit code 1.
 */
using System.IO;
using Xunit;

namespace HyperFlasherCli.Tests
{
    public class FormatterTests
    {
        [Fact]
        public void YesFormatsTheCard()
        {
            using var cart = new Cart();
            File.WriteAllText(Path.Combine(cart.SdFolder, "game.vb"), "game");

            // The typed "y" answers the confirmation, and the success line is the single command's
            // message.
            Assert.Contains("Command FSD succeeded", cart.Run("-p hf32 -d", "y"));
            Assert.Equal(0, cart.ExitCode);
            Assert.Equal(new[] { "<FSD>" }, cart.TakeCommands());
            Assert.Empty(Directory.GetFiles(cart.SdFolder));
        }

        [Fact]
        public void NoLeavesTheCardAsItIs()
        {
            using var cart = new Cart();
            File.WriteAllText(Path.Combine(cart.SdFolder, "game.vb"), "game");

            cart.Run("-p hf32 -d", "n");
            Assert.Empty(cart.TakeCommands());
            Assert.True(File.Exists(Path.Combine(cart.SdFolder, "game.vb")));
        }

        [Fact]
        public void PortThatCannotBeOpenedIsNamedAndTheProgramEnds()
        {
            using var cart = new Cart();

            // "nowhere" cannot be opened, so Connect prints the error, no command is sent and the
            // exit code is 1.
            Assert.Contains("Could not open port nowhere", cart.Run("-p nowhere -d", "y"));
            Assert.Equal(1, cart.ExitCode);
        }
    }
}
