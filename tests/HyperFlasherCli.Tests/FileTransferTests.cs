using System;
using System.IO;
using System.Linq;
using Xunit;

namespace HyperFlasherCli.Tests
{
    public class FileTransferTests
    {
        private static byte[] GameBytes()
        {
            var bytes = new byte[1300];
            // A fixed seed gives the same bytes every run, so the expected image is repeatable.
            new Random(1).NextBytes(bytes);
            return bytes;
        }

        private static string[] PageCommands(string[] commands)
        {
            // Only the page commands begin with "<FPD_".
            return commands.Where(command => command.StartsWith("<FPD_")).ToArray();
        }

        [Fact]
        public void SendsFileToTheCardAndFlashesIt_ThenUpdateSendsOnlyTheChangedPage()
        {
            using var cart = new Cart();
            var game = GameBytes();
            cart.WriteFile("game.vb", game);

            Assert.Contains("Flashing done!", cart.Run("-p hf32 -f game.vb -n mygame -m 2"));
            Assert.Equal(0, cart.ExitCode);
            var commands = cart.TakeCommands();
            Assert.Equal(game, File.ReadAllBytes(cart.FlashFile));
            Assert.Contains("<FSN_mygame>", commands);
            Assert.Contains("<FSE_.vb>", commands);
            // The -m value 2 is passed on in the FFF command.
            Assert.Contains("<FFF_2>", commands);
            Assert.Equal(3, PageCommands(commands).Length);
            // The sent file is kept as temp/<name><extension> in the working folder.
            Assert.Equal(game, File.ReadAllBytes(Path.Combine(cart.Folder, "temp", "mygame.vb")));

            // Byte 600 is expected to lie in page 00001 alone.
            game[600] ^= 0xFF;
            cart.WriteFile("game.vb", game);
            // There is no -m here, so the default padding mode is used.
            Assert.Contains("Flashing done!", cart.Run("-p hf32 -f game.vb -n mygame -u"));
            Assert.Equal(new[] { "<FPD_00001>" }, PageCommands(cart.TakeCommands()));
            Assert.Equal(game, File.ReadAllBytes(cart.FlashFile));
        }

        [Fact]
        public void WithoutNameUsesTheFilesOwnName_AndUpdateFindsItsCopy()
        {
            using var cart = new Cart();
            var game = GameBytes();
            cart.WriteFile("game.vb", game);

            cart.Run("-p hf32 -f game.vb");
            Assert.Contains("<FSN_game>", cart.TakeCommands());

            // The last byte is expected to lie in page 00002.
            game[1299] ^= 0xFF;
            cart.WriteFile("game.vb", game);
            Assert.Contains("Flashing done!", cart.Run("-p hf32 -f game.vb -u"));
            Assert.Equal(new[] { "<FPD_00002>" }, PageCommands(cart.TakeCommands()));
            Assert.Equal(game, File.ReadAllBytes(cart.FlashFile));
        }

        [Fact]
        public void UpdateFailsWhenTheCardLostTheFile()
        {
            using var cart = new Cart();
            var game = GameBytes();
            cart.WriteFile("game.vb", game);
            // A local copy exists but the cart's SD holds no file, so the update has to report an
            // SD error.
            Directory.CreateDirectory(Path.Combine(cart.Folder, "temp"));
            cart.WriteFile(Path.Combine("temp", "game.vb"), game);

            Assert.Contains("Transfer failed: SD access error!", cart.Run("-p hf32 -f game.vb -u"));
        }
    }
}
