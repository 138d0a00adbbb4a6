/*
 * Sends one text command over a serial port, waits for the cart's echo of it and then ends the
 * whole process. SendCommand registers this object as the connection's data callback and connects.
 * If the port opened, WaitForResponse writes the command and waits on the event, asking the
 * connection to resend after each timeout. OnSerialDataReceived runs on the port's event thread,
 * gathers the incoming text and sets the event once the echo appears. The exit code is 0 only if
 * the echo was seen.
 */
using System;
using System.Threading;
using HyperFlasherCli.Common.Callback;
using HyperFlasherCli.Common.Service;
using HyperFlasherCli.FileTransfer.Exception;

namespace HyperFlasherCli.Command.Service
{
    internal class SingleCommandService : ISerialDataReceivedCallback
    {
        private readonly SerialConnectionService _serialConnectionService;
        private readonly int _timeout;
        private readonly ManualResetEventSlim _responseReceived;

        private string _receivedData;
        private string _expectedResponse;

        public SingleCommandService(SerialConnectionService serialConnectionService, int timeout)
        {
            _serialConnectionService = serialConnectionService;
            _timeout = timeout;
            _responseReceived = new ManualResetEventSlim();
        }

        public void SendCommand(string comPort, int baudRate, string command)
        {
            _receivedData = "";
            // For command "FSD" the port gets "<FSD>" and the awaited echo is "<!FSD!>".
            _expectedResponse = "<!" + command + "!>";
            _serialConnectionService.RegisterDataReceivedCallback(this);
            _serialConnectionService.Connect(comPort, baudRate);

            if (_serialConnectionService.IsConnected())
            {
                WaitForResponse(command);
            }
            _serialConnectionService.Disconnect();
            // Exits with 1 also when the port could not be opened, because the event was never
            // set.
            Environment.Exit(_responseReceived.IsSet ? 0 : 1);
        }

        private void WaitForResponse(string command)
        {
            try
            {
                _serialConnectionService.SendText("<" + command + ">");
                // Wait returns false after _timeout ms, and Retry resends the command; once the
                // retries are used up it throws, which ends the loop.
                while (!_responseReceived.Wait(_timeout))
                {
                    _serialConnectionService.Retry();
                }
                Console.WriteLine("Command " + command + " succeeded");
            }
            catch (TooManyRetriesException)
            {
                Console.WriteLine("No response for command " + command);
            }
        }

        public void OnSerialDataReceived(string data)
        {
            // Text can arrive in several pieces, so it is joined before the search.
            _receivedData += data;
            if (_receivedData.Contains(_expectedResponse))
            {
                _responseReceived.Set();
            }
        }
    }
}
