/*
 * Holds one serial port: it opens it, writes text or bytes, resends the last text on request and
 * passes received text to a single registered callback. SendText records the command and clears
 * the retry count. Retry resends that command up to MaxRetries times and then throws. Connect
 * prints open failures instead of throwing, so callers check IsConnected before they send.
 */
using System;
using System.IO.Ports;
using HyperFlasherCli.Common.Callback;
using HyperFlasherCli.FileTransfer.Exception;

namespace HyperFlasherCli.Common.Service
{
    internal class SerialConnectionService
    {
        public const int MaxRetries = 3;

        private SerialPort _serialPort;
        private ISerialDataReceivedCallback _dataReceivedCallback;
        /// <summary>
        /// Counts the resends since the last SendText.
        /// </summary>
        private int _retries;

        public string LastCommand { get; private set; }

        public void RegisterDataReceivedCallback(ISerialDataReceivedCallback dataReceivedCallback)
        {
            // A later registration replaces the earlier one.
            _dataReceivedCallback = dataReceivedCallback;
        }

        public void Connect(string port, int baudRate)
        {
            _serialPort = new SerialPort(port, baudRate);
            _serialPort.DataReceived += _serialPort_DataReceived;
            try
            {
                _serialPort.Open();
            }
            catch (Exception e)
            {
                Console.WriteLine("Could not open port " + port + ": " + e.Message);
            }
        }

        public bool IsConnected()
        {
            return _serialPort != null && _serialPort.IsOpen;
        }

        public void Disconnect()
        {
            if (IsConnected())
            {
                _serialPort.Close();
            }
        }

        public void SendText(string text)
        {
            LastCommand = text;
            _retries = 0;
            _serialPort.Write(text);
        }

        public void SendBytes(byte[] bytes)
        {
            _serialPort.Write(bytes, 0, bytes.Length);
        }

        public void Retry()
        {
            // With MaxRetries 3, three calls resend and the fourth throws; the count only resets
            // in SendText.
            if (_retries >= MaxRetries)
            {
                throw new TooManyRetriesException();
            }
            _retries++;
            _serialPort.Write(LastCommand);
        }

        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The lock keeps handler calls from overlapping, so the callback sees the chunks one
            // at a time.
            lock (_serialPort)
            {
                // ReadExisting returns whatever text is buffered, which can be part of a response.
                _dataReceivedCallback.OnSerialDataReceived(_serialPort.ReadExisting());
            }
        }
    }
}
