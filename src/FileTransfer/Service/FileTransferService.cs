/*
 * Sends a file to a serial device as a state machine: each state sends one command, and the
 * device's reply advances the state, which sends the next command. SendFile loads the file and
 * connects; after a one-second delay Proceed sends a reset, then the name, the extension, a
 * prepare step, and each page as an index followed by raw bytes, then a flash command. Replies
 * accumulate in _receivedData until a known marker appears, and SetNewState clears that buffer
 * before calling Proceed again. A one-shot 500 ms timer retries the last text command when no
 * reply arrives. In update mode the prepare step is skipped and pages equal to the stored copy of
 * the last flashed file are not resent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Timers;
using HyperFlasherCli.Common.Callback;
using HyperFlasherCli.Common.Service;
using HyperFlasherCli.FileTransfer.Exception;
using HyperFlasherCli.FileTransfer.Model;
using Timer = System.Timers.Timer;

namespace HyperFlasherCli.FileTransfer.Service
{
    internal class FileTransferService : ISerialDataReceivedCallback
    {
        private readonly SerialConnectionService _serialConnectionService;
        private readonly StorageService _storageService;
        private bool _isVerbose;

        private TransferFile _currentTransferFile;
        /// <summary>
        /// Text received since the last state change; starts null, which string concatenation
        /// treats as empty, and is matched against reply markers.
        /// </summary>
        private string _receivedData;
        private Stopwatch _stopwatch;
        private Timer _checkResponseTimer;
        /// <summary>
        /// Counts &lt;!FTX!&gt; replies, each of which makes the same page be sent again; shown
        /// only in the verbose benchmark.
        /// </summary>
        private int _brokenPages;
        /// <summary>
        /// Counts response timer expiries, each causing one retry.
        /// </summary>
        private int _missingResponses;
        /// <summary>
        /// Number of progress hashes already printed, out of 20.
        /// </summary>
        private int _lastProgress;
        private string _paddingMode;
        /// <summary>
        /// Gates StartResponseTimer; cleared once all pages are sent so the flash command is
        /// neither timed nor retried.
        /// </summary>
        private bool _responseTimerEnabled;
        /// <summary>
        /// True when an update was asked for and a stored copy of the file exists; skips the
        /// prepare step and unchanged pages.
        /// </summary>
        private bool _isUpdate;
        private string _comPort;

        public FileTransferService(SerialConnectionService serialConnectionService)
        {
            _lastProgress = 0;
            _brokenPages = 0;
            _missingResponses = 0;
            _serialConnectionService = serialConnectionService;
            _storageService = new StorageService();
            SetupResponseTimer();
        }

        private void SetupResponseTimer()
        {
            // One-shot timer: it fires once per Start, and the Elapsed handler restarts it after
            // each retry, so retries repeat every 500 ms until a reply arrives.
            _checkResponseTimer = new Timer(500);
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

        private void StartResponseTimer()
        {
            if (_responseTimerEnabled)
            {
                _checkResponseTimer.Start();
            }
        }

        private void StopResponseTimer()
        {
            _checkResponseTimer.Stop();
        }

        /// <summary>
        /// Runs when 500 ms pass without Proceed stopping the timer; the retry is sent before the
        /// timer is restarted so the next wait counts from this retry.
        /// </summary>
        private void _checkResponseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            StopResponseTimer();
            _missingResponses++;
            RetryLastCommand();
            StartResponseTimer();
        }

        /// <summary>
        /// When the connection service gives up by throwing TooManyRetriesException, the process
        /// exits with code 1.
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
        /// Ends the process with exit code 1 after stopping the stopwatch and disconnecting;
        /// nothing after a call to it runs.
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

        /// <summary>
        /// If the file does not exist the transfer file is null and StartTransfer does nothing, so
        /// no connection is made.
        /// </summary>
        public void SendFile(string filePath, string comPort, int baudRate, bool isVerbose, string name, string paddingMode, bool isUpdate)
        {
            _comPort = comPort;
            _currentTransferFile = GetTransferFile(filePath, name);
            _isUpdate = IsUpdatePossible(isUpdate, filePath, _currentTransferFile?.NameWithoutExtension);
            _paddingMode = paddingMode;
            _isVerbose = isVerbose;
            // Registered before StartTransfer connects, so the reply to the first command reaches
            // OnSerialDataReceived.
            _serialConnectionService.RegisterDataReceivedCallback(this);
            StartTransfer(comPort, baudRate);
        }

        private bool IsUpdatePossible(bool isUpdate, string filePath, string name)
        {
            return isUpdate && _storageService.IsFileInStorage(filePath, name);
        }

        private void StartTransfer(string comPort, int baudRate)
        {
            if (_currentTransferFile != null)
            {
                EnableResponseTimer();
                StartStopwatch();
                Connect(comPort, baudRate);
                // The first command goes out one second after connecting, on a thread-pool
                // continuation; the caller returns right away.
                Task.Delay(1000).ContinueWith(t=> Proceed());
            }
        }

        private void Connect(string comPort, int baudRate)
        {
            _serialConnectionService.Connect(comPort, baudRate);
        }

        private TransferFile GetTransferFile(string filePath, string name)
        {
            if (File.Exists(filePath))
            {
                var fileBytes = File.ReadAllBytes(filePath);
                return new TransferFile(filePath, fileBytes, name);
            }
            return null;
        }

        private void Proceed()
        {
            // Stops any pending timeout first so a reply that just advanced the state does not
            // also trigger a retry; when the port is not connected nothing is sent.
            StopResponseTimer();
            if (_serialConnectionService.IsConnected())
            {
                switch (_currentTransferFile.State)
                {
                    case FileTransferState.WaitingForReset: SendReset();
                        break;
                    case FileTransferState.WaitingForFileName: SendFileName();
                        break;
                    case FileTransferState.WaitingForFileExtension: SendFileExtension();
                        break;
                    case FileTransferState.WaitingForFilePrepare: SendPrepareFile();
                        break;
                    case FileTransferState.WaitingForPageIndex:  SendPageIndex();
                        break;
                    case FileTransferState.WaitingForPage: SendPage();
                        break;
                    case FileTransferState.AllPagesTransmitted: FinalizeFileTransfer();
                        break;
                    case FileTransferState.FlashComplete: FinalizeFlash();
                        break;
                }
            }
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
        /// Ends the page phase: reports its timing, disables retries, and restarts the stopwatch so
        /// the flash message shows only flash time.
        /// </summary>
        private void FinalizeFileTransfer()
        {
            StopStopwatch();
            PrintBenchmark();
            DisableResponseTimer();

            StartStopwatch();
            SendFlashCommand();
        }
        
        private void PrintBenchmark()
        {
            LogLineVerbose("-------------------------------------------------");
            LogLineVerbose("Transfer Time: " + _stopwatch.Elapsed.TotalSeconds);
            LogLineVerbose("Broken Pages: " + _brokenPages);
            LogLineVerbose("Missing Responses: " + _missingResponses);
            LogLine("\nFile transfer done! (took " + (int)_stopwatch.Elapsed.TotalSeconds + " sec)");
        }

        /// <summary>
        /// Runs after &lt;!FDO!&gt;: disconnects, stores a copy of the source file, then exits with
        /// code 0.
        /// </summary>
        private void FinalizeFlash()
        {
            StopStopwatch();
            LogLine("\nFlashing done! (took " + (int)_stopwatch.Elapsed.TotalSeconds + " sec)");
            _serialConnectionService.Disconnect();
            // The copy written here is what IncreasePage compares against on the next run in
            // update mode.
            StoreTransferredFile();   
            
            Environment.Exit(0);
        }

        private void StoreTransferredFile()
        {
            _storageService.StoreTransferredFile(_currentTransferFile.FilePath, _currentTransferFile.NameWithoutExtension);
        }

        /// <summary>
        /// The verbose flag picks which reset command is sent; the device replies with &lt;!FRE
        /// followed by the page size.
        /// </summary>
        private void SendReset()
        {
            if (_isVerbose)
            {
                SendSerialCommand("<FRV>");
            }
            else
            {
                SendSerialCommand("<FRE>");
            }
        }

        private void SendFlashCommand()
        {
            Log("Flashing: ");
            // The caller's padding mode string is inserted unchanged, e.g. mode x gives <FFF_x>.
            SendSerialCommand("<FFF_" + _paddingMode + ">");
        }
        
        private void SendFileName()
        {
            SendSerialCommand("<FSN_" + _currentTransferFile.NameWithoutExtension + ">");
        }
        
        private void SendFileExtension()
        {
            SendSerialCommand("<FSE_" + _currentTransferFile.NameExtension + ">");
        }

        private void SendPrepareFile()
        {
            SendSerialCommand("<FPF>");
        }
        
        private void SendPageIndex()
        {
            // Page number padded to five digits, e.g. page 7 gives <FPD_00007>.
            SendSerialCommand("<FPD_" + _currentTransferFile.CurrentPage.ToString("D5") + ">");
        }
        
        private void SendSerialCommand(string command)
        {
            LogLineVerbose("Sending: " + command);
            _serialConnectionService.SendText(command);
            // The timer is armed after the command is sent, and only while retries are enabled.
            StartResponseTimer();
        }

        /// <summary>
        /// The page bytes go out without a command wrapper; the device answers &lt;!FTB!&gt; to
        /// move on or &lt;!FTX!&gt;, after which the same page index is sent again.
        /// </summary>
        private void SendPage()
        {
            var currentPageBytes = _currentTransferFile.GetCurrentPageBytes();
            _serialConnectionService.SendBytes(currentPageBytes);
        }

        /// <summary>
        /// Called by the connection service with each received chunk. The chunk is appended to the
        /// buffer so a marker split across chunks still matches; markers are tested in order and
        /// only the first match acts, with the SD error checked before all others.
        /// </summary>
        public void OnSerialDataReceived(string data)
        {
            LogVerbose(data);
            LogFlashProgress(data);

            _receivedData += data;

            if (IsDataReceived("<!SDX!>"))
            {
                LogLine("");
                ExitWithError("SD access error!");
            }
            else if (IsDataReceived("<!FRE") && IsDataReceived("!>"))
            {
                ExtractPageSize(_receivedData);
                SetNewState(FileTransferState.WaitingForFileName);
                LogLine("Reset Successful. Page size is: " + _currentTransferFile.PageSize);
            }
            else if (IsDataReceived("<!FSN!>"))
            {
                SetNewState(FileTransferState.WaitingForFileExtension);
                LogLine("Filename set to: " + _currentTransferFile.NameWithoutExtension);
            }
            else if (IsDataReceived("<!FSE!>"))
            {
                HandleExtensionSetMessage();
            }
            else if (IsDataReceived("<!FPF!>"))
            {
                LogLine("File prepared successfully");
                Log("Transmitting: ");
                // Advances from -1 to the first page to send, or straight to the flash command if
                // there is none.
                SendNextPageIndex();
            }
            else if (IsDataReceived("<!FPD!>"))
            {
                // The device acknowledged the page index, so the page bytes are sent next.
                SetNewState(FileTransferState.WaitingForPage);
            }
            else if (IsDataReceived("<!FTB!>"))
            {
                SendNextPageIndex();
            }
            else if (IsDataReceived("<!FTX!>"))
            {
                _brokenPages++;
                // CurrentPage is unchanged, so the same index and page are sent again.
                SetNewState(FileTransferState.WaitingForPageIndex);
            }
            else if (IsDataReceived("<!FDO!>"))
            {
                SetNewState(FileTransferState.FlashComplete);
            }
        }
        
        private void HandleExtensionSetMessage()
        {
            LogLine("FileType set to: " + _currentTransferFile.NameExtension);
            // In update mode the prepare command is not sent and the page loop starts directly.
            if (!_isUpdate)
                SetNewState(FileTransferState.WaitingForFilePrepare);
            else
            {
                Log("Transmitting: ");
                SendNextPageIndex();
            }
        }

        /// <summary>
        /// Echoes the device's progress marks: the span from the first to the last # in this chunk,
        /// e.g. ab##c# prints ##c#.
        /// </summary>
        private void LogFlashProgress(string data)
        {
            if (data.Contains("#"))
            {
                int startIndex = data.IndexOf("#", StringComparison.Ordinal);
                int endIndex = data.LastIndexOf("#", StringComparison.Ordinal);
                var progressString = data.Substring(startIndex,endIndex-startIndex+1);
                Log(progressString);
            }
        }

        /// <summary>
        /// Checks the whole buffer since the last state change, not just the latest chunk.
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

        /// <summary>
        /// Reads the four characters after &lt;!FRE, e.g. &lt;!FRE0256!&gt; gives a page size of
        /// 256; int.Parse throws a FormatException if they are not digits.
        /// </summary>
        private void ExtractPageSize(string receivedData)
        {
            var pageSizePosStart = receivedData.IndexOf("<!FRE", StringComparison.Ordinal) + 5;
            var pageSizeString = receivedData.Substring(pageSizePosStart, 4);
            _currentTransferFile.PageSize = int.Parse(pageSizeString);
            LogLineVerbose("Page Size is: " + _currentTransferFile.PageSize);
        }

        /// <summary>
        /// Moves to the next page to send, or to AllPagesTransmitted once CurrentPage passes
        /// MaxPage, which sends the flash command.
        /// </summary>
        private void SendNextPageIndex()
        {
            IncreasePage();
            LogProgress();

            if (_currentTransferFile.CurrentPage <= _currentTransferFile.MaxPage)
            {
                SetNewState(FileTransferState.WaitingForPageIndex);
            }
            else
            {
                SetNewState(FileTransferState.AllPagesTransmitted);
            }
        }
        
        /// <summary>
        /// In update mode, pages matching the stored copy are skipped, and the stored file is read
        /// again on each call. If pages 0 and 1 match and page 2 differs, CurrentPage goes from -1
        /// straight to 2.
        /// </summary>
        private void IncreasePage()
        {
            _currentTransferFile.CurrentPage++;
            if (_isUpdate)
            {
                var transferredFile = _storageService.GetTransferredFile(_currentTransferFile.FilePath, _currentTransferFile.NameWithoutExtension);
                while (_currentTransferFile.CurrentPage <= _currentTransferFile.MaxPage && _currentTransferFile.IsDataInPageEqual(transferredFile, _currentTransferFile.CurrentPage))
                {
                    _currentTransferFile.CurrentPage++;
                }
            }
        }

        /// <summary>
        /// Clearing the buffer before Proceed keeps an old marker from matching again in the next
        /// state; Proceed runs on the caller's thread, so the reply handler sends the next command
        /// directly.
        /// </summary>
        private void SetNewState(FileTransferState newState)
        {
            LogLineVerbose("New state: " + newState);
            _receivedData = "";
            _currentTransferFile.State = newState;
            Proceed();
        }

        /// <summary>
        /// Draws a 20-hash bar in normal mode. With 10 pages (MaxPage 9) and CurrentPage 4, (5 *
        /// 20) / 10 = 10 hashes are due, and the loop prints only those not yet printed.
        /// </summary>
        private void LogProgress()
        {
            if (!_isVerbose)
            {
                var newProgress = ((_currentTransferFile.CurrentPage + 1) * 20) / (_currentTransferFile.MaxPage + 1);
                while (newProgress > _lastProgress)
                {
                    System.Console.Write("#");
                    _lastProgress++;
                }   
            }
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
    }
}
