/*
 * Runs as a Windows service that, once a day, collects the host name, a MAC address, the run state
 * of several named services and the installed versions of several programs. It serializes them to
 * JSON and posts them with a token header to a fixed HTTPS endpoint, logging each outcome to the
 * Application event log. Program.Main first registers the service through sc.exe if the service
 * control manager does not know it, then hands control to ServiceBase.Run. OnStart creates the
 * HttpClient and cancellation source that the background loop shares, and OnStop cancels that loop
 * and disposes the client.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json;
using Microsoft.VisualBasic.CompilerServices;

namespace EvtaNia
{
    /// <summary>
    /// Holds the state shared by OnStart, the background loop and OnStop. The public lookup methods
    /// return readable strings instead of throwing, so a failing probe becomes a text value in the
    /// payload rather than aborting the whole pass.
    /// </summary>
    public class LorvoDor : ServiceBase
    {
        /// <summary>
        /// Created in OnStart and disposed in OnStop; the loop reuses this one instance and
        /// rewrites its default headers on every pass.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// Its token drives the loop: Cancel in OnStop either fails the while condition or
        /// interrupts the 24-hour delay, which ends the task.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Written only by the PowerShell probe before each payload is built. It starts empty, so
        /// it reports "Not Available" until a probe succeeds, and it keeps the previous pass's
        /// value if the probe throws.
        /// </summary>
        private string svstoolkit;

        public LorvoDor()
        {
            svstoolkit = "";
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Initialize Event Log if not already initialized
                if (!EventLog.SourceExists("LorvoDor"))
                {
                    // The source is checked first because CreateEventSource throws when the source
                    // is already registered, which would otherwise happen on every restart.
                    EventLog.CreateEventSource("LorvoDor", "Application");
                }

                // EventLog here is ServiceBase's own instance, so setting Source and Log routes
                // every later WriteEntry in this class to the Application log under this name.
                EventLog.Source = "LorvoDor";
                EventLog.Log = "Application";

                // Log that the service is starting
                EventLog.WriteEntry("Starting LorvoDor...", EventLogEntryType.Information);

                // Both objects must be assigned before the background task starts, because the
                // loop and OnStop read them.
                httpClient = new HttpClient();
                // The task started next is not awaited, so OnStart returns promptly to the service
                // control manager, and exceptions inside the loop never reach the catch below.
                cancellationTokenSource = new CancellationTokenSource();

                // Start a background task to periodically send data
                Task.Run(() => PeriodicDataSending(cancellationTokenSource.Token));

                // Log that the service started successfully
                EventLog.WriteEntry("LorvoDor started successfully.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                // Setup errors are logged, not rethrown, so the service still reports as started.
                EventLog.WriteEntry($"Exception in OnStart: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Returns the ServiceControllerStatus name, e.g. "Running" or "Stopped". Reading Status
        /// for a name the service control manager does not know raises InvalidOperationException,
        /// which becomes the "not found" text, so callers always receive a non-empty string.
        /// </summary>
        public string GetServiceStatus(string serviceName)
        {
            try
            {
                using ServiceController service = new ServiceController(serviceName);
                return service.Status.ToString();
            }
            catch (InvalidOperationException)
            {
                return $"Service '{serviceName}' not found.";
            }
            catch (Exception ex)
            {
                return $"An error occurred: {ex.Message}";
            }
        }

        /// <summary>
        /// Scans every Win32_Product instance and returns the Version of whichever product the
        /// enumerator yields first whose Name contains the argument, ignoring case. A broad
        /// argument such as "Helpdesk" can therefore match an unrelated product. Errors become a
        /// message string, and no match gives "Software not found."
        /// </summary>
        public string GetSoftwareVersionWMI(string softwareName)
        {
            try
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_Product");
                using ManagementObjectCollection products = searcher.Get();
                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = products.GetEnumerator())
                {
                    while (enumerator.MoveNext())
                    {
                        using ManagementObject software = (ManagementObject)enumerator.Current;
                        if (software["Name"].ToString().Contains(softwareName, StringComparison.OrdinalIgnoreCase))
                        {
                            return software["Version"].ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return $"An error occurred while retrieving version: {ex.Message}";
            }
            return "Software not found.";
        }

        /// <summary>
        /// Walks the subkeys of the machine-wide Uninstall key and returns the DisplayVersion of
        /// the first subkey whose DisplayName contains the argument, ignoring case. A match without
        /// a version gives "Version not found", and both no match and a missing Uninstall key give
        /// "Application not found."
        /// </summary>
        public string GetSoftwareVersionRegistry(string applicationName)
        {
            try
            {
                string uninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(uninstallKey))
                {
                    if (key != null)
                    {
                        foreach (string subkeyName in key.GetSubKeyNames())
                        {
                            using (RegistryKey subkey = key.OpenSubKey(subkeyName))
                            {
                                // The empty default means that, for a non-empty argument, entries
                                // with no DisplayName never match.
                                if (subkey.GetValue("DisplayName", "").ToString().Contains(applicationName, StringComparison.OrdinalIgnoreCase))
                                {
                                    string version = subkey.GetValue("DisplayVersion", "").ToString();
                                    return string.IsNullOrEmpty(version) ? "Version not found" : version;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return $"An error occurred while retrieving version: {ex.Message}";
            }
            return "Application not found.";
        }

        /// <summary>
        /// Each pass collects, posts and logs, then waits 24 hours. An exception inside a pass is
        /// logged and control still reaches the delay, so one failed pass only defers data to the
        /// next day. Cancellation during Task.Delay throws out of the method, which ends the task.
        /// </summary>
        private async Task PeriodicDataSending(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Log that we are attempting to collect and send data
                    EventLog.WriteEntry("Attempting to send data...", EventLogEntryType.Information);
                    // Must run before the payload is serialized, since the anonymous object below
                    // reads the field this call sets.
                    GetSYMENIAToolKitVersion();

                    // Prepare the data to be sent to the server
                    string url = "https://reports.example/webhook/watchtower-add";

                    // Read on every pass, so a token changed in the registry is used at the next
                    // send without a restart.
                    string token = Conversions.ToString(Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\SYMENIA\\Watchtower", "APIToken", null));
                    Version? version = Assembly.GetExecutingAssembly().GetName().Version;
                    string watchtowerVersion = $"{version.Major}.{version.Minor}.{version.Build}";
                    string threatlockerPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ThreatLocker";

                    // Gather various system settings and software statuses
                    string MACAddress = GetMacAddress();
                    string splashtopService = GetServiceStatus("SplashtopRemoteService");
                    string splashtopVersion = GetSoftwareVersionWMI("Splashtop Streamer");
                    string n_able_service = GetServiceStatus("RocketAgent");
                    string quickPassService = GetServiceStatus("QuickpassServerAgent");
                    string quickPassVersion = GetSoftwareVersionWMI("Quickpass Agent (64-bit)");
                    string threatLockerService = GetServiceStatus("ThreatLockerService");
                    string threatLockerVersion = Conversions.ToString(Registry.GetValue(threatlockerPath, "ThreatLockerVersion", null));
                    string vsaxService = GetServiceStatus("VSAX");
                    string vsaxVersion = GetSoftwareVersionRegistry("VSA X");
                    string dattoService = GetServiceStatus("HUNTAgent");
                    string dattoVersion = GetSoftwareVersionRegistry("Datto EDR Agent");
                    string symeniaAgentService = GetServiceStatus("SYMENIAHelpdeskService");
                    string symeniaAgentVersion = GetSoftwareVersionWMI("Helpdesk");
                    string machineName = Environment.MachineName ?? "Not Available";
                    string dateTimeUpdatedStr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    string dateTimeUpdated = !string.IsNullOrEmpty(dateTimeUpdatedStr) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : "Not Available";

                    // Create a data object with all the collected information
                    string jsonPayload = JsonConvert.SerializeObject(new
                    {
                        MachineName = machineName,
                        DateTimeUpdated = dateTimeUpdated,
                        WatchtowerVersion = string.IsNullOrEmpty(watchtowerVersion) ? "Not Available" : watchtowerVersion,
                        MACAddress = string.IsNullOrEmpty(MACAddress) ? "Not Available" : MACAddress,
                        SplashtopService = string.IsNullOrEmpty(splashtopService) ? "Not Available" : splashtopService,
                        SplashtopVersion = string.IsNullOrEmpty(splashtopVersion) ? "Not Available" : splashtopVersion,
                        DattoService = string.IsNullOrEmpty(n_able_service) ? "Not Available" : n_able_service,
                        DattoVersion = string.IsNullOrEmpty(quickPassService) ? "Not Available" : quickPassService,
                        TeamsService = string.IsNullOrEmpty(quickPassVersion) ? "Not Available" : quickPassVersion,
                        TeamsVersion = string.IsNullOrEmpty(threatLockerService) ? "Not Available" : threatLockerService,
                        OutlookService = string.IsNullOrEmpty(threatLockerVersion) ? "Not Available" : threatLockerVersion,
                        OutlookVersion = string.IsNullOrEmpty(vsaxService) ? "Not Available" : vsaxService,
                        ThreatLockerService = string.IsNullOrEmpty(vsaxVersion) ? "Not Available" : vsaxVersion,
                        ThreatLockerVersion = string.IsNullOrEmpty(dattoService) ? "Not Available" : dattoService,
                        DKeepInstalled = string.IsNullOrEmpty(dattoVersion) ? "Not Available" : dattoVersion,
                        VSAXService = string.IsNullOrEmpty(symeniaAgentService) ? "Not Available" : symeniaAgentService,
                        VSAXVersion = string.IsNullOrEmpty(symeniaAgentVersion) ? "Not Available" : symeniaAgentVersion,
                        SYMENIAToolKit = string.IsNullOrEmpty(svstoolkit) ? "Not Available" : svstoolkit
                    });

                    // The post happens only when the executable exists at the fixed install path.
                    // Otherwise the pass logs an error and still waits a full day.
                    if (File.Exists("C:\\Program Files\\SYMENIA\\Watchtower\\LorvoDor.exe"))
                    {
                        // Send the data to the API
                        StringContent content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                        // Clearing first stops the shared client from accumulating another Token
                        // value on each daily pass.
                        httpClient.DefaultRequestHeaders.Clear();
                        httpClient.DefaultRequestHeaders.Add("Token", token);
                        // No timeout is set, so HttpClient's default of 100 seconds applies; a
                        // timeout surfaces as an exception logged by the catch below.
                        HttpResponseMessage response = await httpClient.PostAsync(url, content);

                        if (response.IsSuccessStatusCode)
                        {
                            EventLog.WriteEntry("Successfully sent data.", EventLogEntryType.Information);
                        }
                        else
                        {
                            // The body is read only on failure, so the server's error text appears
                            // in the log entry.
                            string responseString = await response.Content.ReadAsStringAsync();
                            EventLog.WriteEntry($"Failed to send data. Status Code: {response.StatusCode}, Response: {responseString}", EventLogEntryType.Error);
                        }
                    }
                    else
                    {
                        EventLog.WriteEntry("LorvoDor.exe not found.", EventLogEntryType.Error);
                    }
                }
                catch (Exception ex)
                {
                    EventLog.WriteEntry($"Exception occurred while sending data: {ex.Message}", EventLogEntryType.Error);
                }

                // Delay before the next data collection and send
                await Task.Delay(TimeSpan.FromHours(24), cancellationToken); // Delay of 24 hour
            }
        }

        /// <summary>
        /// Runs PowerShell without a window, reads all of its standard output and stores the
        /// trimmed text. Standard error is not redirected, so when the module is absent the output
        /// is empty and the field becomes "Not Installed."
        /// </summary>
        private void GetSYMENIAToolKitVersion()
        {
            // Prepare to run a PowerShell command to get the latest version of SYMENIAToolKit
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = "powershell.exe";
            // Sorts installed module versions in descending order and prints the first: with 1.0.2
            // and 1.1.0 installed, it prints "1.1.0".
            psi.Arguments = "(Get-InstalledModule -Name SYMENIAToolKit | Sort-Object Version -Descending | Select-Object -First 1).Version.ToString()";

            // Set PowerShell process options
            psi.RedirectStandardOutput = true;
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;

            try
            {
                // Start the PowerShell process and read its output
                using (Process process = Process.Start(psi))
                using (StreamReader reader = process.StandardOutput)
                {
                    // ReadToEnd blocks until PowerShell closes its output, so the loop waits for
                    // the whole child process.
                    string result = reader.ReadToEnd().Trim();

                    if (!string.IsNullOrEmpty(result))
                    {
                        svstoolkit = result;
                    }
                    else
                    {
                        svstoolkit = "Not Installed.";
                    }
                }
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry($"Exception occurred while attempting to gather SYMENIAToolkit Module: {ex.Message}", EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Takes the first Ethernet or Wi-Fi adapter in the order GetAllNetworkInterfaces yields,
        /// whatever its operational state. PhysicalAddress.ToString gives hex digits without
        /// separators, e.g. "001A2B3C4D5E". No such adapter gives an empty string, which the
        /// payload turns into "Not Available".
        /// </summary>
        private string GetMacAddress()
        {
            // Return the physical address of the first found Ethernet or Wireless network interface
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface nic in nics)
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    return nic.GetPhysicalAddress().ToString();
                }
            }
            return string.Empty;
        }

        protected override void OnStop()
        {
            try
            {
                // Stop the periodic data sending task and dispose of the HTTP client
                cancellationTokenSource.Cancel();
                httpClient.Dispose();

                // Log that the service has stopped
                EventLog.WriteEntry("LorvoDor stopped.", EventLogEntryType.Information);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry($"Exception in OnStop: {ex.Message}", EventLogEntryType.Error);
            }
        }
    }

    sealed class Program
    {
        /// <summary>
        /// Existence is probed by reading Status, which throws for an unknown name; any exception
        /// counts as absent.
        /// </summary>
        private static bool ServiceExists(string serviceName)
        {
            ServiceController service = new ServiceController(serviceName);
            try
            {
                ServiceControllerStatus status = service.Status;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Creates an auto-start service pointing at the fixed path, sets its description, then
        /// starts it. sc.exe requires the space after "binPath=" and "start=", and the commands run
        /// in this order without checking their results.
        /// </summary>
        private static void CreateService()
        {
            string serviceName = "LorvoDor";
            string exePath = "C:\\Program Files\\SYMENIA\\Watchtower\\LorvoDor.exe";
            string createCommand = $"sc create {serviceName} binPath= \"{exePath}\" start= auto";
            string descriptionCommand = $"sc description {serviceName} \"This service monitors the LorvoDor application.\"";
            RunCommand(createCommand);
            RunCommand(descriptionCommand);
            RunCommand($"sc start {serviceName}");
        }

        /// <summary>
        /// Runs the command through cmd /C and reads standard output to the end, so the call
        /// returns only after the child closes its output; the exit code is ignored.
        /// </summary>
        private static void RunCommand(string command)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.FileName = "cmd.exe";
            processStartInfo.Arguments = "/C " + command;
            processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process process = Process.Start(processStartInfo))
            using (StreamReader reader = new StreamReader(process.StandardOutput.BaseStream))
                reader.ReadToEnd();
        }

        [STAThread]
        public static void Main()
        {
            if (!ServiceExists("LorvoDor"))
                CreateService();
            // Blocks for the life of the service, dispatching start and stop requests from the
            // service control manager to OnStart and OnStop.
            ServiceBase.Run(new LorvoDor());
        }
    }
}
