/*
 * Checks an online version string against a local version file, downloads and unpacks the game
 * archive when the local version is missing or differs, and then lets the user start the game. The
 * constructor builds all paths under the application base directory and applies overrides from the
 * config file. Once the window is first drawn, CheckForUpdates runs and either marks the launcher
 * ready or hands off to InstallGameFiles. InstallGameFiles streams the archive to disk with
 * progress, replaces the Build folder and records the new version. The Status setter keeps the
 * button and progress controls in step, and PlayButton_Click either launches the game or retries.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Diagnostics;

namespace TelreVex
{
    public partial class MainWindow : Window
    {
        // Se pueden sobrescribir en launcher.cfg (version_url=, game_zip_url=)
        private const string VERSION_URL = "https://downloads.example/launcher.version";
        private const string GAME_ZIP_URL = "https://downloads.example/game.zip";
        private const string CONFIG_FILE = "launcher.cfg";

        /// <summary>
        /// The log lives next to the executable and is emptied by the constructor, so it only holds
        /// the current run.
        /// </summary>
        private static readonly string LogPath =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "launcher.log");
        private static void Log(string s)
        {
            // Write errors are swallowed so that logging can never interrupt the update flow.
            try { File.AppendAllText(LogPath, $"[{DateTime.Now:HH:mm:ss.fff}] {s}\r\n"); }
            catch { }
        }

        /// <summary>
        /// These are set once in the constructor; gameExe sits inside buildDir, so it disappears
        /// and reappears whenever InstallGameFiles replaces that folder.
        /// </summary>
        private readonly string rootPath;
        private readonly string versionFile;
        private readonly string gameZip;
        private readonly string buildDir;
        private readonly string gameExe;

        private LauncherStatus _status;
        internal LauncherStatus Status
        {
            get => _status;
            // Each assignment also updates the controls, so it must run on the UI thread; the
            // async callers resume there after each await. For failed, StatusText is left alone
            // because the caller writes the error message right after. For checking, progress
            // visibility is left unchanged.
            set
            {
                _status = value;
                switch (_status)
                {
                    case LauncherStatus.ready:
                        PlayButton.Content = "JUGAR";
                        DownloadProgress.Visibility = Visibility.Hidden;
                        StatusText.Text = "Listo";
                        break;
                    case LauncherStatus.failed:
                        PlayButton.Content = "Reintentar";
                        DownloadProgress.Visibility = Visibility.Hidden;
                        break;
                    case LauncherStatus.downloadingGame:
                        PlayButton.Content = "Descargando...";
                        DownloadProgress.Visibility = Visibility.Visible;
                        StatusText.Text = "Descargando juego";
                        break;
                    case LauncherStatus.downloadingUpdate:
                        PlayButton.Content = "Actualizando...";
                        DownloadProgress.Visibility = Visibility.Visible;
                        StatusText.Text = "Descargando actualizacion";
                        break;
                    case LauncherStatus.checking:
                        PlayButton.Content = "Verificando...";
                        StatusText.Text = "Comprobando version online";
                        break;
                }
            }
        }

        /// <summary>
        /// These defaults can be replaced by LoadConfig while the constructor runs.
        /// </summary>
        private string versionUrl = VERSION_URL;
        private string gameZipUrl = GAME_ZIP_URL;

        public MainWindow()
        {
            // The log is cleared before anything else is logged, so each start begins with an
            // empty file.
            try { File.WriteAllText(LogPath, ""); } catch { }
            Log("MainWindow ctor start");
            InitializeComponent();
            rootPath = AppDomain.CurrentDomain.BaseDirectory;
            versionFile = Path.Combine(rootPath, "Version.txt");
            gameZip = Path.Combine(rootPath, "Build.zip");
            buildDir = Path.Combine(rootPath, "Build");
            gameExe = Path.Combine(buildDir, "Helbreath Awaken.exe");
            Log("rootPath=" + rootPath);
            // This must come after rootPath is assigned, because LoadConfig builds the config path
            // from it.
            LoadConfig();
            Log("versionUrl=" + versionUrl);
            Log("gameZipUrl=" + gameZipUrl);
            Log("MainWindow ctor end");
        }

        private void LoadConfig()
        {
            string cfg = Path.Combine(rootPath, CONFIG_FILE);
            if (!File.Exists(cfg)) return;
            foreach (string raw in File.ReadAllLines(cfg))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with # are treated as comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // This skips lines with no '=' and lines whose key would be empty, such as "=x".
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                // Only the first '=' splits the line, so the value may contain more, as in
                // "k=a?b=c", which gives "a?b=c". Unknown keys are ignored, and a repeated key
                // keeps its last value.
                string val = line.Substring(eq + 1).Trim();
                if (key.Equals("version_url", StringComparison.OrdinalIgnoreCase))
                    versionUrl = val;
                else if (key.Equals("game_zip_url", StringComparison.OrdinalIgnoreCase))
                    gameZipUrl = val;
            }
        }

        /// <summary>
        /// Network, parse and file errors all land in the catch below, which sets failed so that
        /// the Play button acts as a retry.
        /// </summary>
        private async void CheckForUpdates()
        {
            try
            {
                Log("CheckForUpdates begin");
                Status = LauncherStatus.checking;

                using (var http = new HttpClient())
                {
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("TelreVex/1.0");
                    http.Timeout = TimeSpan.FromSeconds(30);

                    Log("GET " + versionUrl);
                    // The text is trimmed so that a trailing newline in the response does not
                    // become part of the last version part.
                    string versionText = (await http.GetStringAsync(versionUrl)).Trim();
                    Log("version online = '" + versionText + "'");
                    var onlineVersion = new Version(versionText);

                    // With no local version file the install counts as a fresh download, whatever
                    // the Build folder holds.
                    if (File.Exists(versionFile))
                    {
                        Version current = new Version(File.ReadAllText(versionFile).Trim());
                        VersionText.Text = "v" + current.ToString();

                        // Any difference triggers a reinstall, including an online version lower
                        // than the local one.
                        if (onlineVersion.IsDifferentThan(current))
                            await InstallGameFiles(true, onlineVersion);
                        else
                            Status = LauncherStatus.ready;
                    }
                    else
                    {
                        await InstallGameFiles(false, onlineVersion);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("CheckForUpdates EX: " + ex.GetType().Name + ": " + ex.Message);
                Status = LauncherStatus.failed;
                StatusText.Text = "Error: " + ex.Message;
                MessageBox.Show("Error verificando actualizaciones:\n" + ex.Message,
                    "Game Launcher", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// isUpdate only chooses which status label is shown; the download and install steps are
        /// the same either way.
        /// </summary>
        private async Task InstallGameFiles(bool isUpdate, Version onlineVersion)
        {
            try
            {
                Log($"InstallGameFiles isUpdate={isUpdate} ver={onlineVersion}");
                Status = isUpdate ? LauncherStatus.downloadingUpdate : LauncherStatus.downloadingGame;

                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromMinutes(10);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("TelreVex/1.0");

                    using (var req = new HttpRequestMessage(HttpMethod.Get, gameZipUrl))
                    {
                        // This sends HTTP/1.1 exactly; with RequestVersionExact the request fails
                        // instead of falling back to another protocol version.
                        req.Version = HttpVersion.Version11;
                        req.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
                        // ResponseHeadersRead returns once the headers arrive, so the body is read
                        // in chunks below instead of being buffered whole, which is what makes
                        // progress reporting possible.
                        using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead))
                        {
                            resp.EnsureSuccessStatusCode();
                            // This is null when the server sends no length, and the bar then
                            // switches to indeterminate.
                            long? total = resp.Content.Headers.ContentLength;

                            using (Stream net = await resp.Content.ReadAsStreamAsync())
                            using (var fs = new FileStream(gameZip, FileMode.Create,
                                                           FileAccess.Write, FileShare.None))
                            {
                                byte[] buffer = new byte[81920];
                                long received = 0;
                                // Starting at MinValue makes the first chunk always update the UI.
                                DateTime lastUi = DateTime.MinValue;
                                int read;
                                while ((read = await net.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fs.WriteAsync(buffer, 0, read);
                                    received += read;

                                    // UI updates are throttled to roughly ten per second. For
                                    // example, 5,242,880 of 10,485,760 bytes shows "50.0% (5120 /
                                    // 10240 KB)".
                                    if ((DateTime.UtcNow - lastUi).TotalMilliseconds > 100)
                                    {
                                        lastUi = DateTime.UtcNow;
                                        if (total.HasValue && total.Value > 0)
                                        {
                                            double pct = (received * 100.0) / total.Value;
                                            DownloadProgress.IsIndeterminate = false;
                                            DownloadProgress.Value = pct;
                                            StatusText.Text = $"Descargando: {pct:0.0}% ({received / 1024} / {total.Value / 1024} KB)";
                                        }
                                        else
                                        {
                                            DownloadProgress.IsIndeterminate = true;
                                            StatusText.Text = $"Descargando: {received / 1024} KB";
                                        }
                                    }
                                }
                            }
                        }
                    }

                    Log("Descarga finalizada, extrayendo...");
                    // The old Build folder is removed first so that files absent from the new
                    // archive do not linger. Extraction targets rootPath, so gameExe is found only
                    // if the archive itself contains the Build folder.
                    if (Directory.Exists(buildDir))
                        Directory.Delete(buildDir, recursive: true);

                    ZipFile.ExtractToDirectory(gameZip, rootPath, overwriteFiles: true);
                    File.Delete(gameZip);

                    // The version file is written last, so a failed download or extraction leaves
                    // the old value or none, and the next check installs again.
                    File.WriteAllText(versionFile, onlineVersion.ToString());
                    VersionText.Text = "v" + onlineVersion.ToString();
                    Status = LauncherStatus.ready;
                    Log("Listo");
                }
            }
            catch (Exception ex)
            {
                // The whole inner-exception chain is logged, but the dialog shows only the outer
                // message.
                for (var e = ex; e != null; e = e.InnerException) Log("InstallGameFiles EX: " + e.GetType().FullName + ": " + e.Message);
                Status = LauncherStatus.failed;
                StatusText.Text = "Error: " + ex.Message;
                MessageBox.Show("Error descargando:\n" + ex.Message,
                    "Game Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        #region
        /// <summary>
        /// Starting the check after the first render lets the user see the status changes.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            Log("Window_ContentRendered");
            CheckForUpdates();
        }
        private void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Clicks while checking or downloading do nothing; launching also requires the
            // executable to exist.
            if (File.Exists(gameExe) && Status == LauncherStatus.ready)
            {
                // The working directory is set to the Build folder so the game resolves relative
                // files from there, and the launcher then closes.
                Process.Start(new ProcessStartInfo(gameExe) { WorkingDirectory = buildDir });
                Close();
            }
            else if (Status == LauncherStatus.failed)
            {
                // A retry reruns the whole check, including fetching the version again.
                CheckForUpdates();
            }
        }
        #endregion
    }
}
