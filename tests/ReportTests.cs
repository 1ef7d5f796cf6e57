/*
 * Runs the LorvoDor service against a local webhook process and checks what it posts. Report
 * writes the token and version registry values, starts the webhook and then the service, waits for
 * the log message and returns the webhook's output. Its finally block kills the webhook and
 * deletes the keys even if the wait fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace EvtaNia.Tests
{
    public class ReportTests
    {
        private const string Watchtower = "SOFTWARE\\SYMENIA\\Watchtower";
        private const string ThreatLocker = "SOFTWARE\\ThreatLocker";

        // Starts the service on a machine, with the webhook stand-in taking "secret" and the
        // registry holding the given token, until the event log holds the message; returns the
        // reports that the stand-in printed
        private static string Report(Machine machine, string token, string message)
        {
            using (RegistryKey watchtower = Registry.LocalMachine.CreateSubKey(Watchtower))
            using (RegistryKey threatLocker = Registry.LocalMachine.CreateSubKey(ThreatLocker))
            {
                watchtower.SetValue("APIToken", token);
                // The service sends this value under the OutlookService key, as the first test
                // asserts.
                threatLocker.SetValue("ThreatLockerVersion", "9.8.7");
            }
            using (Process webhook = machine.Start("reports.example", true, "secret"))
            {
                try
                {
                    // The stand-in listens once it has its certificate, made on its first start
                    for (int i = 0; i < 300 && !Listening(); i++)
                    {
                        Thread.Sleep(100);
                    }
                    machine.Run("sc", "start", "LorvoDor");
                    machine.WaitFor(message);
                }
                finally
                {
                    webhook.Kill();
                    Registry.LocalMachine.DeleteSubKeyTree(Watchtower, false);
                    Registry.LocalMachine.DeleteSubKeyTree(ThreatLocker, false);
                }
                // ReadToEnd waits for the stream to end, so it must come after Kill, or it would
                // block while the webhook keeps running.
                return webhook.StandardOutput.ReadToEnd();
            }
        }

        private static bool Listening()
        {
            try
            {
                // The connection is refused while the webhook is not yet listening, which raises
                // SocketException and yields false.
                new TcpClient("127.0.0.1", new Uri(Machine.Proxy).Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        // A machine with LorvoDor registered at the install path, as the installer leaves it
        private static Machine Installed()
        {
            Machine machine = new Machine();
            machine.Run();
            // Installing also starts the service; stopping it here means the only report comes
            // from the start inside Report.
            machine.Run("sc", "stop", "LorvoDor");
            return machine;
        }

        [Fact]
        public void StartedServicePostsTheReport()
        {
            using (Machine machine = Installed())
            {
                Directory.CreateDirectory(Path.Combine(machine.Folder, "Modules", "SYMENIAToolKit", "1.9.0"));
                // Expecting 1.10.0 over 1.9.0 shows that folder versions are compared as numbers;
                // as strings, 1.9.0 would sort higher.
                Directory.CreateDirectory(Path.Combine(machine.Folder, "Modules", "SYMENIAToolKit", "1.10.0"));
                string report = Report(machine, "secret", "Successfully sent data.");
                Assert.StartsWith("/webhook/watchtower-add Token: secret\n", report);
                Assert.Contains($"\"MachineName\":\"{Environment.MachineName}\"", report);
                Assert.Contains("\"OutlookService\":\"9.8.7\"", report);
                Assert.Contains("\"SYMENIAToolKit\":\"1.10.0\"", report);
                // The MAC address is sent as 12 uppercase hex digits with no separators.
                Assert.Matches("\"MACAddress\":\"[0-9A-F]{12}\"", report);
            }
        }

        [Fact]
        public void WrongTokenIsLoggedAsAFailure()
        {
            using (Machine machine = Installed())
            {
                string report = Report(machine, "wrong", "Failed to send data. Status Code: Unauthorized, Response: Invalid token.");
                // The request is still posted despite the rejected token, and with no Modules
                // folder the toolkit is reported as not installed.
                Assert.Contains("\"SYMENIAToolKit\":\"Not Installed.\"", report);
            }
        }

        [Fact]
        public void NothingIsPostedWithoutTheFileAtTheInstallPath()
        {
            using (Machine machine = new Machine())
            {
                // Registered outside the install path, the service finds no file there and posts
                // nothing, so the webhook output is empty.
                machine.Run("sc", "create", "LorvoDor", "binPath=", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorvoDor.exe"));
                Assert.Equal("", Report(machine, "secret", "LorvoDor.exe not found."));
            }
        }
    }
}
