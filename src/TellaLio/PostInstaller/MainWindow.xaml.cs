using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using TellaLio.PostInstaller.Models;
using Microsoft.Win32;
using WindowsShortcutFactory;

namespace TellaLio.PostInstaller
{
    public partial class MainWindow : Window
    {
        private const string Url = "https://www.service-portal.example/host/service/Card_Host.php";
        private readonly HttpClient _httpClient = new();
        private readonly string _installationId;
        
        /// <summary>
        /// Starts hidden; the form is shown only when this is a first run with no installation ID
        /// stored. Otherwise the service is registered and the process exits without showing the
        /// window.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            Visibility = Visibility.Hidden;
            var (instId, run) = GetInstallationId();
            _installationId = instId;

            if (run)
            {
                Visibility = Visibility.Visible;
                return;
            }

            RegisterService();
        }

        /// <summary>
        /// Returns the installation ID and whether the setup form must be shown. A missing registry
        /// value or any failure while reading or updating appsettings.json creates a new ID and
        /// asks for setup again.
        /// </summary>
        private (string, bool) GetInstallationId()
        {
            try
            {
                // The development settings file is removed on every run.
                var devSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.development.json");
                if (File.Exists(devSettings))
                {
                    File.Delete(devSettings);
                }

                // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
                // key as the 64-bit service.
                var baseReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                var id = baseReg.OpenSubKey("Software\\Garverel Design\\TellaLio\\Startup")
                    ?.GetValue("InstallationID")?.ToString();

                if (id == null)
                {
                    return (SetInstallationId(), true);
                }

                var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
                var appsettings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settings))!;
                appsettings.InstallationId = id;
                appsettings.Server = "live";
                File.WriteAllText(settings, JsonSerializer.Serialize(appsettings));
                return (id, false);
            }
            catch (Exception)
            {
                return (SetInstallationId(), true);
            }
        }
        /// <summary>
        /// Builds the ID from a random non-negative int followed by the local time as
        /// ddMMyyyyHHmmss, e.g. 12345 and 07/03/2024 14:05:09 give "1234507032024140509". It is
        /// stored in appsettings.json first, then under HKLM.
        /// </summary>
        private static string SetInstallationId()
        {
            var id = new Random().Next(int.MaxValue) + DateTime.Now.ToString("ddMMyyyyHHmmss");
            
            var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            var appsettings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(settings))!;
            appsettings.InstallationId = id;
            appsettings.Server = "live";
            File.WriteAllText(settings, JsonSerializer.Serialize(appsettings));
        
            var baseReg = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // This opens a subkey named InstallationID, not the value the reader looks up, so it
            // is usually null and the branch below runs.
            var reg = baseReg.OpenSubKey("Software\\Garverel Design\\TellaLio\\Startup\\InstallationID", true);
            if (reg == null)
            {
                reg = baseReg.OpenSubKey("Software", true);
                reg?.CreateSubKey("Garverel Design\\TellaLio\\Startup");
                reg = baseReg.OpenSubKey("Software\\Garverel Design\\TellaLio\\Startup", true);
                reg?.SetValue("InstallationID", id, RegistryValueKind.String);
            }
            reg?.Close();

            return id;
        }

        /// <summary>
        /// Ends the process with Environment.Exit, so nothing after a call to this method runs.
        /// </summary>
        private static void RegisterService()
        {
            // Each step waits for the previous one because sc.exe failure and sc.exe start require
            // the service created here to exist already.
            var sc = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Verb = "runas",
                CreateNoWindow = true,
                Arguments = $"create TellaLio binpath= \"{Path.Combine(AppContext.BaseDirectory, "TellaLio.6.Service.exe")}\" start= auto type= own",
            };

            Process.Start(sc)?.WaitForExit();

            var emailScriptPath = Path.Join(AppContext.BaseDirectory, "email_on_crash.ps1");
            // After failures the service restarts after 60 s twice, then runs the crash e-mail
            // script after 50 s. The failure count resets after 600 s without a failure.
            var failureProc = new ProcessStartInfo
            {
                FileName = "CMD.exe",
                CreateNoWindow = true,
                Arguments = $"/C sc.exe failure TellaLio reset= 600 actions= restart/60000/restart/60000/run/50000 command= \"powershell.exe -ExecutionPolicy Bypass -File \\\"{emailScriptPath}\\\"\"",
                Verb = "runas"
            };
            
            Process.Start(failureProc)?.WaitForExit();
            
            var startHost = new ProcessStartInfo
            {
                FileName = "sc.exe",
                Arguments = "start TellaLio",
                Verb = "runas",
            };
            
            Process.Start(startHost)?.WaitForExit();

            var launcherPath = Path.Combine(AppContext.BaseDirectory, "TellaLio.Launcher.exe");
            var launcher = new ProcessStartInfo(launcherPath)
            {
                Verb = "runas",
            };
            
            // Not awaited; the launcher keeps running after this process exits.
            Process.Start(launcher);
            
            CreateShortcuts();
            Environment.Exit(0);
        }

        /// <summary>
        /// Both requests must pass before the service is registered. A name is sent only once the
        /// user check has succeeded.
        /// </summary>
        private async void Submit_OnClick(object sender, RoutedEventArgs e)
        {
            bool validEmail;
            try
            {
                // A parsed address that differs from the input, such as a display-name form, is
                // rejected as well as text that does not parse.
                validEmail = new MailAddress(Email.Text).Address.Equals(Email.Text);
            }
            catch (Exception)
            {
                validEmail = false;
            }

            if (!validEmail)
            {
                MessageBox.Show("Email is invalid");
                return;
            }
            
            if (string.IsNullOrEmpty(Password.Password))
            {
                MessageBox.Show("Password cannot be empty");
                return;
            }
            
            if (string.IsNullOrEmpty(InstallationName.Text))
            {
                MessageBox.Show("Installation name cannot be empty");
                return;
            }
        
            if (string.IsNullOrEmpty(Type.Text))
            {
                MessageBox.Show("Please choose a portal type.");
                return;
            }
            
            var response = await Post("HOST_SERVICE_CHECK_USER");
            if (!HandlePost(response))
            {
                return;
            }

            response = await Post("HOST_SERVICE_SET_NAME", true);
            if(!HandlePost(response))
            {
                return;
            }
            
            MessageBox.Show("Setup complete!");
            RegisterService();
        }

        private static void CreateShortcuts()
        {
            using var shortcut = new WindowsShortcutFactory.WindowsShortcut
            {
                Path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TellaLio.Launcher.exe"),
                Description = "Launch TellaLio",
                IconLocation = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ldicon_green.ico")
            };
            
            shortcut.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "TellaLio.lnk"));
            shortcut.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "TellaLio.lnk"));
            shortcut.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "TellaLio.lnk"));
        }

        /// <summary>
        /// Only the listed codes count as failure; any other reply, including an empty one, is
        /// treated as success.
        /// </summary>
        private bool HandlePost(string? res)
        {
            switch (res)
            {
                case "500":
                    MessageBox.Show("Failed to contact server. Check your network connection and try again.");
                    return false;
                case "297":
                    MessageBox.Show("Password is incorrect.");
                    return false;
                case "279":
                    MessageBox.Show("Installation name is already in use. Please try another.");
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Every exception, including a network failure, a non-Base64 body or an empty decoded
        /// reply, is mapped to "500". The UI then shows the network error message.
        /// </summary>
        private async Task<string> Post(string command, bool includePcName = false)
        {
            try
            {
                // Portal type mapped to the server's rdl code: standard 0, RDL 1, both 2.
                var rdl = Type.Text switch
                {
                    "both" => "2",
                    "RDL" => "1",
                    _ => "0",
                };

                var content = new Dictionary<string, string>
                {
                    { "installationID", _installationId },
                    { "service", "yes" },
                    { "version", "6.0.0" },
                    { "messageType", command },
                    { "email", Email.Text },
                    { "pass", Password.Password },
                    { "rdl", rdl },
                };
                
                if (includePcName)
                {
                    content.Add("installationName", InstallationName.Text);
                }
                
                var post = await _httpClient.PostAsync(Url, new FormUrlEncodedContent(content));

                var resStr = await post.Content.ReadAsStringAsync();
                var resBytes = Convert.FromBase64String(resStr);
                
                // The reply is Base64; the last decoded byte is dropped before the text is
                // compared with the status codes.
                return Encoding.UTF8.GetString(resBytes[..^1]);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return "500";
            }
        }
    }
}
