using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HyperFlasherCli.Tests
{
    // The stand-in cart (stubs/hyperflash32.py) on the link "hf32" in a new working folder of its own.
    internal sealed class Cart : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Counts the log command lines already returned by TakeCommands.
        /// </summary>
        private int _commandsTaken;

        public string Folder { get; }
        public string Link => Path.Combine(Folder, "hf32");
        public string SdFolder => Path.Combine(Folder, "cart", "sd");
        public string FlashFile => Path.Combine(Folder, "cart", "flash.bin");
        private string LogFile => Path.Combine(Folder, "cart.log");
        public int ExitCode { get; private set; }

        public Cart()
        {
            // Each Cart gets a uniquely named folder with this prefix.
            Folder = Directory.CreateTempSubdirectory("hyperflash32-").FullName;
            var startInfo = new ProcessStartInfo("sh") { WorkingDirectory = Folder };
            startInfo.ArgumentList.Add("-c");
            // "$0" is the stub path added below, so python runs it with the arguments hf32 and
            // cart. exec replaces the shell, so _process is the Python process, and its output
            // goes to cart.log.
            startInfo.ArgumentList.Add("exec python3 \"$0\" hf32 cart > cart.log");
            startInfo.ArgumentList.Add(FindStub());
            _process = Process.Start(startInfo);
            // Waiting for "ready" means the link exists before any test connects to it.
            Assert.True(Until(() => File.Exists(LogFile) && File.ReadAllText(LogFile).StartsWith("ready")), "stand-in did not start");
        }

        private static string FindStub()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test binaries' folder until one of them contains the stub.
            while (!File.Exists(Path.Combine(directory.FullName, "stubs", "hyperflash32.py")))
            {
                directory = directory.Parent;
            }
            return Path.Combine(directory.FullName, "stubs", "hyperflash32.py");
        }

        public void WriteFile(string name, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(Folder, name), bytes);
        }

        // The commands that the stand-in received since the last call.
        public string[] TakeCommands()
        {
            // Skip(1) drops the "ready" line, and each later line is one command.
            var commands = File.ReadAllLines(LogFile).Skip(1).ToArray();
            // If the log holds 5 commands and 3 were taken before, this returns the last 2 and
            // records 5.
            var taken = commands.Skip(_commandsTaken).ToArray();
            _commandsTaken = commands.Length;
            return taken;
        }

        public ProgramRun Start(string arguments)
        {
            return new ProgramRun(Folder, arguments);
        }

        // Runs the program to its end and returns its output.
        public string Run(string arguments, string typed = null)
        {
            // Disposing the run at the end kills the process tree if it is still alive.
            using var run = Start(arguments);
            if (typed != null)
            {
                run.Type(typed);
            }
            var output = run.WaitForExit();
            // The exit code is kept because the run is disposed on return.
            ExitCode = run.ExitCode;
            return output;
        }

        public static bool Until(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                // Returns false instead of throwing, so callers can assert with their own message.
                if (stopwatch.ElapsedMilliseconds > 20000)
                {
                    return false;
                }
                Thread.Sleep(20);
            }
            return true;
        }

        public void Dispose()
        {
            // Waiting for the exit keeps the process from writing cart.log while the folder is
            // deleted.
            _process.Kill();
            _process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    // The built program, started under script so that it has a terminal, as a user runs it.
    internal sealed class ProgramRun : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Task _reader;

        public ProgramRun(string folder, string arguments)
        {
            var startInfo = new ProcessStartInfo("script")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            // -q keeps script quiet, -e passes on the child's exit code and -c gives the command;
            // the typescript goes to /dev/null.
            startInfo.ArgumentList.Add("-qec");
            // The arguments are added as plain text, so the command line splits them at spaces.
            startInfo.ArgumentList.Add("dotnet " + Path.Combine(AppContext.BaseDirectory, "HyperFlasherCli.dll") + " " + arguments);
            startInfo.ArgumentList.Add("/dev/null");
            _process = Process.Start(startInfo);
            // Reading on its own task keeps the output pipe drained while the test types or waits.
            _reader = Task.Run(ReadOutput);
        }

        private void ReadOutput()
        {
            var buffer = new char[4096];
            int count;
            // Read returns 0 at the end of the stream, once the program's output is closed.
            while ((count = _process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The lock is needed because Output is read from the test thread at the same time.
                lock (_output)
                {
                    _output.Append(buffer, 0, count);
                }
            }
        }

        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        public int ExitCode => _process.ExitCode;

        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
        }

        public void WaitForOutput(string text)
        {
            Assert.True(Cart.Until(() => Output.Contains(text)), "no \"" + text + "\" in: " + Output);
        }

        public string WaitForExit()
        {
            // Waits up to 30 s, then waits for the reader so the returned output is complete.
            Assert.True(_process.WaitForExit(30000), "program did not end: " + Output);
            _reader.Wait();
            return Output;
        }

        public void Dispose()
        {
            // Kill(true) also stops dotnet, which runs as a child of script.
            _process.Kill(true);
            _process.Dispose();
        }
    }
}
