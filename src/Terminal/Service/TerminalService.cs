/*
 * Runs an interactive serial terminal: each console line is sent to the port, and received data is
 * written straight to the console through the callback.
 */
using System;
using HyperFlasherCli.Common.Callback;
using HyperFlasherCli.Common.Service;

namespace HyperFlasherCli.Terminal.Service
{
    internal class TerminalService : ISerialDataReceivedCallback
    {
        private readonly SerialConnectionService _serialConnectionService;

        public TerminalService(SerialConnectionService serialConnectionService)
        {
            _serialConnectionService = serialConnectionService;
        }
        
        public void Start(string port, int baudRate)
        {
            _serialConnectionService.RegisterDataReceivedCallback(this);
            _serialConnectionService.Connect(port, baudRate);
            HandleUserRequest();
        }

        private void HandleUserRequest()
        {
            var command = "";
            // The command starts empty so the loop runs at least once; an exit word such as q is
            // still sent to the port before the check ends the loop and the process exits with
            // code 1.
            while(IsNoExitCommand(command))
            {
                command = Console.ReadLine();
                _serialConnectionService.SendText(command); 
            }
            Environment.Exit(1);
        }

        private static bool IsNoExitCommand(string command)
        {
            return command != "q" && command != "quit" && command != "exit";
        }

        public void OnSerialDataReceived(string data)
        {
            Console.Write(data);
        }
    }
}
