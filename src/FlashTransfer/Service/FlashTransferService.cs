/*
 * Writes a file to the device's flash over serial as a state machine: each state sends one command
 * and the matching reply moves to the next state. After connecting and a one-second delay it sends
 * a clear command carrying the file name, then the size, then each page as an index followed by
 * raw bytes, and finally a done command. Replies accumulate in _receivedData until a marker
 * matches; SetNewState clears it and calls Proceed to send the next command. A one-shot timer,
 * armed with a per-command timeout, resends the last command when no reply arrives.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using HyperFlasherCli.Common.Callback;
using HyperFlasherCli.Common.Service;
using HyperFlasherCli.FileTransfer.Exception;
using HyperFlasherCli.FlashTransfer.Model;
using Timer = System.Timers.Timer;

namespace HyperFlasherCli.FlashTransfer.Service
{
    internal class FlashTransferService : ISerialDataReceivedCallback
    {
        private readonly SerialConnectionService _serialConnectionService;
        private bool _isVerbose;

        /// <summary>
        /// Text received since the last state change, matched against reply markers.
        /// </summary>
        private string _receivedData;
        private FlashTransferFile _currentTransferFile;
        private Timer _checkResponseTimer;
        private bool _responseTimerEnabled;
        private Stopwatch _stopwatch;
        /// <summary>
        /// Counts &lt;!FLX!&gt; replies, each of which resends the same page.
        /// </summary>
        private int _brokenPages;
        /// <summary>
        /// Counts timeouts, each of which retries the last command.
        /// </summary>
        private int _missingResponses;
        private int _lastProgress;

        public FlashTransferService(SerialConnectionService serialConnectionService)
        {
            _lastProgress = 0;
            _brokenPages = 0;
            _missingResponses = 0;
            _receivedData = "";
            _serialConnectionService = serialConnectionService;
            SetupResponseTimer();
        }

        private void SetupResponseTimer()
        {
            // The 10500 ms interval is replaced by each command's own timeout when the timer is
            // started.
            _checkResponseTimer = new Timer(10500);
            _checkResponseTimer.AutoReset = false;
            _checkResponseTimer.Elapsed += _checkResponseTimer_Elapsed;
        }

        private void EnableResponseTimer()
        {
            _responseTimerEnabled = true;
        }

        private void DisableResponseTimer()
        {
            StopResponseTimer();
            _responseTimerEnabled = false;
        }

        private void StartResponseTimer(double timeout)
        {
            if (_responseTimerEnabled)
            {
                _checkResponseTimer.Interval = timeout;
                _checkResponseTimer.Start();
            }
        }

        private void StopResponseTimer()
        {
            _checkResponseTimer.Stop();
        }

        /// <summary>
        /// Restarts with the interval of the command being retried, so a timed-out clear keeps its
        /// 11000 ms wait and a page index keeps 500 ms.
        /// </summary>
        private void _checkResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StopResponseTimer();
            _missingResponses++;
            RetryLastCommand();
            StartResponseTimer(_checkResponseTimer.Interval);
        }

        /// <summary>
        /// If the connection service throws TooManyRetriesException, the process exits with code 1.
        /// </summary>
        private void RetryLastCommand()
        {
            try
            {
                LogLineVerbose("Retrying last command: " + _serialConnectionService.LastCommand);
                _serialConnectionService.Retry();
            }
            catch (TooManyRetriesException)
            {
                ExitWithError("No Response for command " + _serialConnectionService.LastCommand);
            }
        }
        
        /// <summary>
        /// Stops timing, disconnects and ends the process with exit code 1.
        /// </summary>
        private void ExitWithError(string text)
        {
            StopStopwatch();
            LogLine("Transfer failed: " + text);

            if (!_isVerbose)
            {
                LogLine("Run with -l for verbose output");
            }
            _serialConnectionService.Disconnect();
            Environment.Exit(1);
        }
        
        private void StartStopwatch()
        {
            _stopwatch = Stopwatch.StartNew();
        }
        
        private void StopStopwatch()
        {
            _stopwatch.Stop();
        }

        /// <summary>
        /// A missing file yields no transfer object, so nothing is connected or sent.
        /// </summary>
        public void SendFile(string filePath, string comPort, int baudRate, bool isVerbose, string name, string paddingMode, bool isUpdate)
        {
            _isVerbose = isVerbose;
            _serialConnectionService.RegisterDataReceivedCallback(this);
            _currentTransferFile = GetTransferFile(filePath, name);
            StartTransfer(comPort, baudRate);
        }

        private FlashTransferFile GetTransferFile(string filePath, string name)
        {
            if (File.Exists(filePath))
            {
                var fileBytes = File.ReadAllBytes(filePath);
                return new FlashTransferFile(filePath, fileBytes, name);
            }
            return null;
        }

        private void StartTransfer(string comPort, int baudRate)
        {
            if (_currentTransferFile != null)
            {
                EnableResponseTimer();
                StartStopwatch();
                Connect(comPort, baudRate);
                // The first command is sent one second after connecting, on a thread-pool
                // continuation; SendFile returns without waiting.
                Task.Delay(1000).ContinueWith(t=> Proceed());
            }
        }

        private void Connect(string comPort, int baudRate)
        {
            _serialConnectionService.Connect(comPort, baudRate);
        }
        
        private void Proceed()
        {
            // A pending timeout is stopped before each step so a retry does not follow a reply
            // that already arrived; nothing is sent when the port is not connected.
            StopResponseTimer();
            if (_serialConnectionService.IsConnected())
            {
                switch (_currentTransferFile.State)
                {
                    case FlashTransferState.WaitingForClear: SendClear();
                        break;
                    case FlashTransferState.WaitingForSize: SendSize();
                        break;
                    case FlashTransferState.WaitingForPageIndex: SendPageIndex();
                        break;
                    case FlashTransferState.WaitingForPage: SendPage();
                        break;
                    case FlashTransferState.WaitingCompletion: SendDone();
                        break;
                    case FlashTransferState.FlashComplete: FinalizeFlash();
                        break;
                }
            }
        }
        
        /// <summary>
        /// Runs after &lt;!FLD!&gt;: disables retries, prints the total time since StartTransfer,
        /// disconnects and exits with code 0.
        /// </summary>
        private void FinalizeFlash()
        {
            DisableResponseTimer();
            StopStopwatch();
            PrintBenchmark();
            _serialConnectionService.Disconnect();
            
            Environment.Exit(0);
        }

        private void PrintBenchmark()
        {
            LogLineVerbose("-------------------------------------------------");
            LogLineVerbose("Broken Pages: " + _brokenPages);
            LogLineVerbose("Missing Responses: " + _missingResponses);
            LogLine("\nFlashing done! (took " + (int)_stopwatch.Elapsed.TotalSeconds + " sec)");
        }
        
        private void SendDone()
        {
            SendSerialCommand("<FLD>", 500);
        }
       
        /// <summary>
        /// Clearing gets an 11000 ms timeout, far longer than the 500 ms used for the other
        /// commands; the verbose flag picks which clear command is sent.
        /// </summary>
        private void SendClear()
        {
            var nameWithoutExtension = _currentTransferFile.NameWithoutExtension;
            LogLine("Sending file: " + nameWithoutExtension);
            
            if (_isVerbose)
            {
                SendSerialCommand("<FLV_" + nameWithoutExtension + ">", 11000);   
            }
            else
            {
                SendSerialCommand("<FLC_" + nameWithoutExtension + ">", 11000);
            }
        }

        private void SendPageIndex()
        {
            // Page number padded to five digits, e.g. page 7 gives <FLPD_00007>.
            SendSerialCommand("<FLPD_" + _currentTransferFile.CurrentPage.ToString("D5") + ">", 500);
        }
        
        private void SendSize()
        {
            // The size is sent in whole kilobytes using integer division, e.g. 2500 bytes gives 2
            // and <FLS_0002>.
            SendSerialCommand("<FLS_" + (_currentTransferFile.Size / 1024).ToString("D4") + ">", 500);
        }
        
        /// <summary>
        /// Raw page bytes; the device replies &lt;!FLB!&gt; to move on or &lt;!FLX!&gt;, after
        /// which the same page index is resent.
        /// </summary>
        private void SendPage()
        {
            var currentPageBytes = _currentTransferFile.GetCurrentPageBytes();
            _serialConnectionService.SendBytes(currentPageBytes);
        }
        
        private void SendSerialCommand(string command,int timeout)
        {
            LogLineVerbose("Sending: " + command);
            _serialConnectionService.SendText(command);
            // Armed after sending, and only while retries are enabled.
            StartResponseTimer(timeout);
        }
        
        /// <summary>
        /// Each chunk is appended so a marker split across chunks still matches; markers are
        /// checked in order and only the first one found acts.
        /// </summary>
        public void OnSerialDataReceived(string data)
        {
            LogVerbose(data);
            LogFlashProgress(data);

            _receivedData += data;
            if (IsDataReceived("<!FLC!>"))
            {
                LogLine("Flash Cleared");
                SetNewState(FlashTransferState.WaitingForSize);
            }
            else if (IsDataReceived("<!FLS!>"))
            {
                LogLine("File size set to " + _currentTransferFile.Size);
                SetNewState(FlashTransferState.WaitingForPageIndex);
            }
            else if (IsDataReceived("<!FLPD!>"))
            {
                SetNewState(FlashTransferState.WaitingForPage);
            }
            else if (IsDataReceived("<!FLB!>"))
            {
                // Page accepted: move to the next page or to the done command.
                SendNextPageIndex();
            }
            else if (IsDataReceived("<!FLX!>"))
            {
                _brokenPages++;
                // CurrentPage is unchanged, so the same page is sent again.
                SetNewState(FlashTransferState.WaitingForPageIndex);
            }
            else if (IsDataReceived("<!FLD!>"))
            {
                SetNewState(FlashTransferState.FlashComplete);
            }
        }
        
        /// <summary>
        /// After the last page CurrentPage becomes MaxPage + 1 and the done command is sent; with 3
        /// pages, acceptance of page 2 moves to WaitingCompletion.
        /// </summary>
        private void SendNextPageIndex()
        {
            _currentTransferFile.CurrentPage++;
            LogProgress();

            if (_currentTransferFile.CurrentPage <= _currentTransferFile.MaxPage)
            {
                SetNewState(FlashTransferState.WaitingForPageIndex);
            }
            else
            {
                SetNewState(FlashTransferState.WaitingCompletion);
            }
        }
        
        /// <summary>
        /// Normal mode only: fills a 20-hash bar. With 3 pages (MaxPage 2) and CurrentPage 1, (2 *
        /// 20) / 3 = 13 hashes are due, and only those not yet shown are printed.
        /// </summary>
        private void LogProgress()
        {
            if (!_isVerbose)
            {
                var newProgress = ((_currentTransferFile.CurrentPage+1) * 20) / (_currentTransferFile.MaxPage+1);
                while (newProgress > _lastProgress)
                {
                    System.Console.Write("#");
                    _lastProgress++;
                }   
            }
        }
        
        /// <summary>
        /// The buffer is cleared before Proceed so a marker from the previous state cannot match
        /// again.
        /// </summary>
        private void SetNewState(FlashTransferState newState)
        {
            LogLineVerbose("New state: " + newState);
            _receivedData = "";
            _currentTransferFile.State = newState;
            Proceed();
        }
        
        /// <summary>
        /// Searches everything received since the last state change.
        /// </summary>
        private bool IsDataReceived(string data)
        {
            var isDataReceived = _receivedData.Contains(data);
            if (isDataReceived)
            {
                LogLineVerbose("Received: " + data);
            }
            return isDataReceived;
        }

        private void Log(string text)
        {
            System.Console.Write(text);
        }

        private void LogLine(string text)
        {
            System.Console.WriteLine(text);
        }

        private void LogVerbose(string text)
        {
            if (_isVerbose)
            {
                System.Console.Write(text);
            }
        }

        private void LogLineVerbose(string text)
        {
            if (_isVerbose)
            {
                System.Console.WriteLine(text);
            }
        }

        /// <summary>
        /// Echoes device progress marks: everything from the first to the last # in this chunk.
        /// </summary>
        private void LogFlashProgress(string data)
        {
            if (data.Contains("#"))
            {
                int startIndex = data.IndexOf("#", StringComparison.Ordinal);
                int endIndex = data.LastIndexOf("#", StringComparison.Ordinal);
                var progressString = data.Substring(startIndex, endIndex-startIndex+1);
                Log(progressString);
            }
        }
    }
}
