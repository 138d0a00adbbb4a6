/*
 * Formats the device's SD card after the user confirms on the console, sending the FSD command
 * through SingleCommandService.
 */
using System;
using HyperFlasherCli.Command.Service;
using HyperFlasherCli.Common.Service;

namespace HyperFlasherCli.Formatter.Service
{
    public class FormatterService
    {
        private const string FormatCommand = "FSD";
        private readonly SingleCommandService _singleCommandService;

        internal FormatterService(SerialConnectionService serialConnectionService)
        {
            _singleCommandService = new SingleCommandService(serialConnectionService, 3000);
        }

        public void StartFormatting(string comPort, int baudRate)
        {
            if (IsUserOkWithFormatting())
            {
                _singleCommandService.SendCommand(comPort, baudRate, FormatCommand);
            }
            else
            {
                Environment.Exit(1);
            }
        }

        private bool IsUserOkWithFormatting()
        {
            System.Console.WriteLine("Formatting will delete all data on the SD card.");
            System.Console.WriteLine("Are yous ure you want to continue? ([y]es/[n]o)");
            
            var answer = Console.ReadLine();
            // Only an exact lowercase y or yes counts as consent; anything else, including null at
            // end of input, exits with code 1.
            return answer == "y" || answer == "yes";
        }
    }
}
