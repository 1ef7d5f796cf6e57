/*
 * Checks installation and the service's lifecycle on a Machine. The installer's registration is
 * read back from files under the machine's services folder, and the status lookup is run in
 * process against a running service and then a stopped one.
 */
using System;
using System.IO;
using Xunit;

namespace EvtaNia.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void InstallRegistersTheServiceOnce()
        {
            using (Machine machine = new Machine())
            {
                machine.Run();
                string service = Path.Combine(machine.Folder, "services", "LorvoDor");
                Assert.Equal("C:\\Program Files\\SYMENIA\\Watchtower\\LorvoDor.exe", File.ReadAllText(Path.Combine(service, "binPath")));
                Assert.Equal("auto", File.ReadAllText(Path.Combine(service, "start")));
                Assert.Equal("This service monitors the LorvoDor application.", File.ReadAllText(Path.Combine(service, "description")));

                // A second run finds the service and registers nothing anew
                File.Delete(Path.Combine(service, "description"));
                machine.Run();
                Assert.False(File.Exists(Path.Combine(service, "description")));
            }
        }

        [Fact]
        public void ServiceStartsReportsItsStatusAndStops()
        {
            string directory = Environment.CurrentDirectory;
            using (Machine machine = new Machine())
            {
                machine.Run();
                machine.WaitFor("Starting LorvoDor...");
                machine.WaitFor("LorvoDor started successfully.");
                // The in-process status lookup runs from the machine's folder. CurrentDirectory is
                // process-wide, so the finally block restores it for other tests.
                Environment.CurrentDirectory = machine.Folder;
                try
                {
                    LorvoDor service = new LorvoDor();
                    Assert.Equal("Running", service.GetServiceStatus("LorvoDor"));
                    // An unknown service name yields this message rather than an exception.
                    Assert.Equal("Service 'NoSuchService' not found.", service.GetServiceStatus("NoSuchService"));

                    machine.Run("sc", "stop", "LorvoDor");
                    machine.WaitFor("LorvoDor stopped.");
                    // Waiting for the stopped log entry first keeps this status check from racing
                    // the stop.
                    Assert.Equal("Stopped", service.GetServiceStatus("LorvoDor"));
                }
                finally
                {
                    Environment.CurrentDirectory = directory;
                }
            }
        }
    }
}
