/*
 * End-to-end tests of writing a file straight into the flash. They check the printed progress, the
 * logged clear and size commands and the flash image.
 */
using System;
using System.IO;
using Xunit;

namespace HyperFlasherCli.Tests
{
    public class FlashTransferTests
    {
        [Fact]
        public void WritesTheFileStraightIntoTheFlash()
        {
            using var cart = new Cart();
            var rom = new byte[4096];
            new Random(2).NextBytes(rom);
            cart.WriteFile("rom.bin", rom);

            // Without -n the cart-side name is the file name without its extension, here "rom".
            var output = cart.Run("-p hf32 -x rom.bin");

            Assert.Contains("Sending file: rom", output);
            Assert.Contains("Flash Cleared", output);
            Assert.Contains("Flashing done!", output);
            Assert.Equal(0, cart.ExitCode);
            var commands = cart.TakeCommands();
            Assert.Contains("<FLC_rom>", commands);
            // The test expects this size command for the 4096-byte file.
            Assert.Contains("<FLS_0004>", commands);
            Assert.Equal(rom, File.ReadAllBytes(cart.FlashFile));
        }

        [Fact]
        public void VerboseClearsUnderTheGivenName()
        {
            using var cart = new Cart();
            cart.WriteFile("rom.bin", new byte[2048]);

            // With -l the clear command is expected as FLV instead of FLC.
            Assert.Contains("Flashing done!", cart.Run("-p hf32 -x rom.bin -n myrom -l"));
            Assert.Contains("<FLV_myrom>", cart.TakeCommands());
        }
    }
}
