/*
 * Turns command-line arguments into option fields and starts one action on a new serial
 * connection. ProcessCommand parses first and needs a port. It then picks the first given mode in
 * the order -f file transfer, -x flash transfer, -d format, -t terminal, and prints usage if none
 * was given. Flags take no value, and every other option takes the next argument through
 * SetOptionValue. A parse failure or a missing -p prints usage and starts nothing.
 */
using System;
using System.Collections.Generic;
using HyperFlasherCli.FileTransfer.Service;
using HyperFlasherCli.FlashTransfer.Service;
using HyperFlasherCli.Formatter.Service;
using HyperFlasherCli.Terminal.Service;

namespace HyperFlasherCli.Common.Service
{
    internal class CliService
    {
        private const int DefaultBaudRate = 115200;
        private const string DefaultPaddingMode = "0";

        private string _port;
        private int _baudRate = DefaultBaudRate;
        private string _filePath;
        private string _flashFilePath;
        private string _name;
        private string _paddingMode = DefaultPaddingMode;
        private bool _isUpdate;
        private bool _isVerbose;
        private bool _isFormat;
        private bool _isTerminal;

        public void ProcessCommand(List<string> args)
        {
            // _port stays null unless -p was given with a value.
            if (!ParseArguments(args) || _port == null)
            {
                PrintUsage();
                return;
            }

            var serialConnectionService = new SerialConnectionService();
            // Only one mode runs: with both -f and -x, -f wins and -x is ignored.
            if (_filePath != null)
            {
                new FileTransferService(serialConnectionService).SendFile(_filePath, _port, _baudRate, _isVerbose, _name, _paddingMode, _isUpdate);
            }
            else if (_flashFilePath != null)
            {
                new FlashTransferService(serialConnectionService).SendFile(_flashFilePath, _port, _baudRate, _isVerbose, _name, _paddingMode, _isUpdate);
            }
            else if (_isFormat)
            {
                new FormatterService(serialConnectionService).StartFormatting(_port, _baudRate);
            }
            else if (_isTerminal)
            {
                new TerminalService(serialConnectionService).Start(_port, _baudRate);
            }
            else
            {
                PrintUsage();
            }
        }

        /// <summary>
        /// Returns false for an empty list, an unknown option or an option without a value; the
        /// fields set before the failure keep their values.
        /// </summary>
        private bool ParseArguments(List<string> args)
        {
            if (args.Count == 0)
            {
                return false;
            }

            for (var i = 0; i < args.Count; i++)
            {
                switch (args[i])
                {
                    case "-u": _isUpdate = true;
                        break;
                    case "-l": _isVerbose = true;
                        break;
                    case "-d": _isFormat = true;
                        break;
                    case "-t": _isTerminal = true;
                        break;
                    default:
                        // The bounds check comes first so args[++i] cannot run past the end, and
                        // ++i consumes the value so the loop skips it. For example, with "-p hf32
                        // -d", i=0 stores "hf32" as the port, i becomes 1, and the next step
                        // handles "-d". A stray word such as "game.vb" is taken as an option and
                        // fails.
                        if (i + 1 >= args.Count || !SetOptionValue(args[i], args[++i]))
                        {
                            return false;
                        }
                        break;
                }
            }
            return true;
        }

        private bool SetOptionValue(string option, string value)
        {
            switch (option)
            {
                case "-p": _port = value;
                    return true;
                // A value that is not a number makes TryParse fail, so parsing fails and usage is
                // printed.
                case "-b": return int.TryParse(value, out _baudRate);
                case "-f": _filePath = value;
                    return true;
                case "-x": _flashFilePath = value;
                    return true;
                case "-n": _name = value;
                    return true;
                case "-m": _paddingMode = value;
                    return true;
            }
            // Any other option, including a flag placed in the value position, is unknown here.
            return false;
        }

        private static void PrintUsage()
        {
            Console.WriteLine("Usage: HyperFlasherCli -p <port> [-b <baud>] (-f <file> | -x <file> | -d | -t) [-n <name>] [-m <mode>] [-u] [-l]");
            Console.WriteLine("  -p <port>  serial port of the cart (required)");
            Console.WriteLine("  -b <baud>  baud rate (default " + DefaultBaudRate + ")");
            Console.WriteLine("  -f <file>  send the file to the SD card and flash it from there");
            Console.WriteLine("  -x <file>  write the file straight into the flash");
            Console.WriteLine("  -n <name>  name of the file on the cart (default: the file's own name)");
            Console.WriteLine("  -m <mode>  padding mode of the flash command (default " + DefaultPaddingMode + ")");
            Console.WriteLine("  -u         update: send only the pages changed since the last transfer");
            Console.WriteLine("  -l         verbose output");
            Console.WriteLine("  -d         format the SD card");
            Console.WriteLine("  -t         interactive terminal");
        }
    }
}
