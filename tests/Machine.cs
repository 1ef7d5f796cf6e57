using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Xunit;

// The tests share Mono's registry, the working directory and the webhook stand-in's port
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvtaNia.Tests
{
    // A fresh stand-in Windows machine folder, driven through stubs/machine
    public sealed class Machine : IDisposable
    {
        public const string Proxy = "http://127.0.0.1:8766";
        public static readonly string Stubs = StubsFolder();
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "lorvodor-" + Guid.NewGuid().ToString("N"));

        private static string StubsFolder([CallerFilePath] string file = "")
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(file)), "stubs");
        }

        // Starts a stub with the machine's settings
        public Process Start(string stub, bool redirect, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Stubs, stub), string.Join(" ", args.Select(a => $"\"{a}\"")));
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = redirect;
            psi.EnvironmentVariables["MACHINE"] = Folder;
            psi.EnvironmentVariables["https_proxy"] = Proxy;
            return Process.Start(psi);
        }

        // Runs stubs/machine: the install when no command is given
        public void Run(params string[] command)
        {
            using (Process process = Start("machine", false, command))
            {
                process.WaitForExit();
            }
        }

        // The event log's entries, as Mono keeps them in files
        public string EventLog()
        {
            string log = Path.Combine(Folder, "eventlog", "Application");
            return Directory.Exists(log) ? string.Join("\n", Directory.GetFiles(log, "*.log").Select(File.ReadAllText)) : "";
        }

        public void WaitFor(string message)
        {
            for (int i = 0; i < 300 && !EventLog().Contains(message); i++)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(message, EventLog());
        }

        public void Dispose()
        {
            if (File.Exists(Path.Combine(Folder, "services", "LorvoDor", "lock")))
            {
                Run("sc", "stop", "LorvoDor");
            }
            Directory.Delete(Folder, true);
        }
    }
}
