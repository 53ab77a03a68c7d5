/*
 * Runs the console program as a Mono child process and checks the text it prints for the help
 * switch, for an address outside the local networks, and for a local address where no device
 * answers discovery. UpdateTests also uses RunConsole, calling it with its own folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The device ports (UDP 9350, TCP 9450) are fixed, so tests never run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteUpdateTests
{
    public class ConsoleTests
    {
        /// <summary>
        /// Runs RemoteUpdateConsole.exe from the given folder under Mono, as its user does, and
        /// returns all it printed.
        /// </summary>
        public static string RunConsole(string folder, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "RemoteUpdateConsole.exe") + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read to its end, so the child
                // cannot block on a full stderr pipe while this thread waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(60000), "RemoteUpdateConsole did not exit");
                // Stderr text comes after stdout, so Assert.Contains finds a message printed to
                // either stream.
                return output + error.Result;
            }
        }

        static string OutputFolder
        {
            // UpdateTests.ConsoleFolder copies the console's files from this same folder.
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        [Fact]
        public void HelpPrintsTheUsage()
        {
            Assert.Contains("--device", RunConsole(OutputFolder, "--help"));
        }

        [Fact]
        public void AddressOutsideTheLocalNetworksIsRefused()
        {
            Assert.Contains("device IP not in local network", RunConsole(OutputFolder, "--device 0.0.0.1"));
        }

        [Fact]
        public void NoDeviceAnsweringEndsTheRun()
        {
            Assert.Contains("Device not found. Exiting", RunConsole(OutputFolder, "--device 127.0.0.1"));
        }
    }
}
