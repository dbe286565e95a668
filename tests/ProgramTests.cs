// Runs the built program against a socat pty pair; what the tests write at the device end arrives as if from a device.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace SerialPortDemo.Tests
{
    /// <summary>
    /// Each test has socat link two pseudo-terminals in a fresh temp folder, one named as the
    /// program's port and one the test writes to as the device. It then runs the built program with
    /// redirected input and output. Output lines collect in a queue that WaitFor and the assertions
    /// poll for up to 20 seconds each, and Dispose tears everything down.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private Process socat;
        private StreamWriter device;
        private Process program;

        [Fact]
        public void PortAndBaudRateComeFromTheArguments()
        {
            Start("ttyV0", "ttyV0", "9600");
            // Seeing the device's ping printed shows that the program reads the port named in its
            // arguments.
            WaitFor("ping", true);
            program.StandardInput.WriteLine("typed line");
            WaitFor("typed line", false);
            program.StandardInput.WriteLine("quit");
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(0, program.ExitCode);
        }

        [Fact]
        public void WithoutArgumentsComElevenIsUsedAndAnEmptyLineEnds()
        {
            Start("COM11");
            WaitFor("ping", true);
            // An empty line, not quit, is expected to end the program.
            program.StandardInput.WriteLine("");
            Assert.True(program.WaitForExit(20000));
        }

        [Fact]
        public void AMissingPortIsReportedAndTheLoopGoesOn()
        {
            Start("ttyV0", "missing", "9600");
            // The link is named ttyV0 but the program is given missing, so only a line mentioning
            // that name ends the wait; null entries from the end of output are skipped.
            Assert.True(SpinWait.SpinUntil(() => lines.Any(line => line?.Contains("missing") == true), 20000));
            program.StandardInput.WriteLine("quit");
            Assert.True(program.WaitForExit(20000));
            Assert.Equal(0, program.ExitCode);
        }

        [Fact]
        public void CloseStopsPrintingButKeepsEchoing()
        {
            Start("ttyV0", "ttyV0");
            WaitFor("ping", true);
            program.StandardInput.WriteLine("close");
            program.StandardInput.WriteLine("closed");
            // Input lines are handled in order, so the echo of closed means close was done before
            // late is sent.
            WaitFor("closed", false);
            device.WriteLine("late");
            Thread.Sleep(500);
            program.StandardInput.Close();
            Assert.True(program.WaitForExit(20000));
            Assert.DoesNotContain("late", string.Concat(lines));
        }

        public void Dispose()
        {
            // The program is stopped before socat removes its pty, and the folder with its links
            // goes last.
            program?.Kill();
            device?.Dispose();
            socat?.Kill();
            Directory.Delete(folder, true);
        }

        private void Start(string portName, params string[] arguments)
        {
            socat = Process.Start("socat", $"pty,raw,echo=0,link={folder}/{portName} pty,raw,echo=0,link={folder}/device");
            // socat creates the links asynchronously, so the device end can't be opened until it
            // exists.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(folder + "/device"), 20000));
            device = new StreamWriter(folder + "/device") { AutoFlush = true };
            program = Process.Start(new ProcessStartInfo("dotnet", arguments.Prepend(AppContext.BaseDirectory + "SerialPortDemo.dll"))
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            // e.Data is null once output ends.
            program.OutputDataReceived += (sender, e) => lines.Enqueue(e.Data);
            program.BeginOutputReadLine();
        }

        // Writes the text at the device end, when it comes from there, until the program prints it.
        private void WaitFor(string text, bool fromDevice)
        {
            Assert.True(SpinWait.SpinUntil(() =>
            {
                if (fromDevice)
                {
                    // The text is resent about every 100 ms, since a line written before the
                    // program opens its port may never reach it.
                    device.WriteLine(text);
                    Thread.Sleep(100);
                }
                // Only a whole output line equal to the text counts.
                return lines.Contains(text);
            }, 20000));
        }
    }
}
