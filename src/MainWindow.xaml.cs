/*
 * Installs a set of game files, server add-ons and a desktop shortcut, picked through checkboxes,
 * and also plays bundled music. Download addresses come from the application config, which the
 * static constructor loads once into appSettings; if that fails, the window shuts the program down
 * before showing. The install handler turns each checked box into a Step whose action is deferred.
 * It then runs the steps one by one on the thread pool while updating a shared progress bar. When
 * no install is running, the music player reuses that bar to show and seek the playback position,
 * and the installing flag decides which of the two owns it.
 */
using Id3;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Input;
using NAudio.Wave;
using WindowsShortcutFactory;

namespace Installer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Pairs a progress label with work that does nothing until the install loop awaits it, so
        /// the whole list can be built before anything runs.
        /// </summary>
        class Step
        {
            public string Label { get; set; }
            public Func<Task> Action { get; set; }

            public Step(string label, Func<Task> action)
            {
                Label = label;
                Action = action;
            }

            /// <summary>
            /// Derives the label from the checkbox text, for example "Install X" becomes
            /// "Installing X" and "Create shortcut" becomes "Creating shortcut". Content must be a
            /// string or the cast throws.
            /// </summary>
            public Step(CheckBox checkBox, Func<Task> action)
            {
                Label = ((string)checkBox.Content).Replace("Install ", "Installing ").Replace("Create ", "Creating ");
                Action = action;
            }
        }

        /// <summary>
        /// Opens the config beside the executable. If it is missing, writes the embedded default
        /// copy and opens it again. A write error, or a file that still is not found, returns early
        /// and leaves appSettings null.
        /// </summary>
        static MainWindow()
        {
            var file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (!file.HasFile)
            {
                try
                {
                    File.WriteAllBytes(file.FilePath, Properties.Resources.AppConfig);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    return;
                }
                file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                if (!file.HasFile)
                {
                    return;
                }
            }
            appSettings = file.AppSettings.Settings;
        }

        /// <summary>
        /// Every download lookup indexes this collection by key. It is null only when the static
        /// constructor could not find or write the config.
        /// </summary>
        internal static KeyValueConfigurationCollection appSettings;

        public MainWindow()
        {
            // A null collection means no URLs exist, so the program exits before the UI is built.
            if (appSettings == null)
            {
                MessageBox.Show(this, "Failed to extract configuration!");
                Environment.Exit(1);
                return;
            }

            InitializeComponent();
            Title += $" v{Assembly.GetExecutingAssembly().GetName().Version.Major}";
        }

        private void selectInstallDir_Click(object sender, RoutedEventArgs e)
        {
            using (var d = new System.Windows.Forms.FolderBrowserDialog())
            {
                d.Description = "Select a directory where HLDS and CrossPlay will be installed";
                // The dialog starts at the current text, and cancelling leaves that text
                // untouched.
                d.SelectedPath = installDir.Text;
                if (d.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                installDir.Text = d.SelectedPath;
            }
        }

        /// <summary>
        /// Writes entries whose full name starts with prefix under targetDir, with the prefix
        /// removed, and overwrites existing files. For example, prefix "addons/" maps entry
        /// "addons/metamod/x.dll" to targetDir/metamod/x.dll. An empty prefix takes every entry.
        /// </summary>
        static void ExtractAndOverwrite(ZipArchive archive, string targetDir, string prefix = "")
        {
            var basePath = Path.GetFullPath(targetDir);
            // The trailing separator keeps a sibling folder such as C:\Games2 from passing the
            // StartsWith test for base C:\Games.
            var baseWithSeparator = basePath.EndsWith(Path.DirectorySeparatorChar.ToString())
                ? basePath
                : basePath + Path.DirectorySeparatorChar;

            foreach (var e in archive.Entries)
            {
                if (e.FullName.StartsWith(prefix))
                {
                    var destinationPath = Path.GetFullPath(Path.Combine(
                        targetDir,
                        e.FullName.Substring(prefix.Length)));

                    // An entry that resolves outside the target, for example through "..", stops
                    // the extraction with an exception. Files already written stay on disk.
                    if (!destinationPath.StartsWith(baseWithSeparator, StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(destinationPath, basePath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException($"Archive entry {e.FullName} is outside of {targetDir}!");
                    }

                    // The parent folder is created for every entry, so directory entries (zero
                    // length, name ending in a slash) produce their folder and then skip
                    // ExtractToFile.
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));

                    if (e.Length > 0)
                    {
                        e.ExtractToFile(destinationPath, true);
                    }
                }
            }
        }

        static async Task DownloadAndUnZip(string url, string targetDir, string prefix = "")
        {
            // The zip is read straight from the HTTP response stream, so nothing is saved as a
            // temporary archive.
            using (var httpClient = new HttpClient())
            using (var httpStream = await httpClient.GetStreamAsync(url))
            using (var archive = new ZipArchive(httpStream))
            {
                ExtractAndOverwrite(archive, targetDir, prefix);
            }
        }

        /// <summary>
        /// Runs an external downloader and polls every 100 ms, yielding between checks. A nonzero
        /// exit code becomes an exception, which ends the install at this step.
        /// </summary>
        static async Task DepotDownloader(string downloader, string commandLine)
        {
            var ps = new ProcessStartInfo(downloader, commandLine)
            {
                UseShellExecute = false,
            };

            using (var process = Process.Start(ps))
            {
                while (!process.WaitForExit(100))
                {
                    await Task.Yield();
                }
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException($"DepotDownloader exited with code {process.ExitCode}!");
                }
            }
        }

        static async Task DownloadFile(string url, string targetFile)
        {
            // The parent folder is created first because File.Create needs it, and File.Create
            // truncates any existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
            using (var httpClient = new HttpClient())
            using (var httpStream = await httpClient.GetStreamAsync(url))
            using (var fileStream = File.Create(targetFile))
            {
                await httpStream.CopyToAsync(fileStream);
            }
        }

        /// <summary>
        /// Fetches the manifest text and captures the quoted value that follows a "file" key and
        /// begins with the archive name. It returns the manifest URL with its path replaced by that
        /// value, keeping scheme, host and port. No match throws.
        /// </summary>
        static async Task<string> GetSteamCMD(string archive)
        {
            using (var httpClient = new HttpClient())
            {
                var manifest = await httpClient.GetStringAsync(appSettings["steamcmd-manifest"].Value);
                var match = Regex.Match(manifest, "\"file\"[^\"]*\"(" + archive + "[^\"]*)\"");
                if (!match.Success)
                {
                    throw new InvalidOperationException($"Archive {archive} not found in steamcmd manifest!");
                }
                return new UriBuilder(appSettings["steamcmd-manifest"].Value)
                {
                    Path = match.Groups[1].Value,
                }.ToString();
            }
        }

        /// <summary>
        /// Replaces the first line that starts with "gamedll " with gamedll "&lt;dll&gt;" and keeps
        /// the lines before and after it. If no such line exists, pre holds every line and post is
        /// empty, so the new line is appended at the end.
        /// </summary>
        static void PatchLiblistGam(string installPath, string game, string dll)
        {
            var liblist = Path.Combine(installPath, game, "liblist.gam");
            var liblines = File.ReadAllLines(liblist);
            var pre = liblines.TakeWhile(l => !l.StartsWith("gamedll "));
            var post = liblines.SkipWhile(l => !l.StartsWith("gamedll ")).Skip(1);
            File.WriteAllLines(liblist, pre.Append("gamedll \"" + dll + "\"").Concat(post));
        }

        static async Task InstallMetamod(string installPath, string game)
        {
            // Only the archive's addons/ subtree is taken, and it lands in <game>/addons.
            await DownloadAndUnZip(appSettings["metamod"].Value, Path.Combine(installPath, game, "addons"), "addons/");
        }

        /// <summary>
        /// Appends the line only when no identical line exists, so repeated installs do not
        /// duplicate entries. A missing file is created, but its folder must already exist.
        /// </summary>
        static void AddLine(string file, string line)
        {
            var lines = File.Exists(file) ? File.ReadAllLines(file) : Array.Empty<string>();
            if (lines.Contains(line))
            {
                return;
            }
            File.WriteAllLines(file, lines.Append(line));
        }

        async void install_Click(object sender, RoutedEventArgs e)
        {
            // The flag stops the music monitor from writing to the progress bar, and disabling the
            // window blocks a second click while steps run.
            installing = true;
            IsEnabled = false;

            var steps = new List<Step>();
            // Only checked boxes add a step; the indeterminate (null) state counts as unchecked.
            void addStep(CheckBox checkBox, Func<Task> action)
            {
                if (checkBox.IsChecked ?? false)
                {
                    steps.Add(new Step(checkBox, action));
                }
            }

            // For each game box, Uid holds semicolon-separated depot ids and Name is the game's
            // folder name.
            var allGames = new CheckBox[] { hlds, valve, gearbox, dmc, cstrike, czero, tfc, dod, ricochet };

            try
            {
                Directory.CreateDirectory(installDir.Text);
                // The path is copied into a local now, so step actions on pool threads never read
                // the TextBox.
                var installPath = installDir.Text;
                var ddExe = Path.Combine(installDir.Text, "DepotDownloader.exe");

                // Downloader and steamclient steps are added only when some game is selected and
                // the file is absent. They are added first, so they run before any game step needs
                // them.
                if (allGames.Any(g => g.IsChecked ?? false))
                {
                    if (!File.Exists(ddExe))
                    {
                        steps.Add(new Step("Installing DepotDownloader", async () =>
                        {
                            await DownloadAndUnZip(appSettings["depotdownloader"].Value, installPath, "");
                        }));
                    }
                    if (!File.Exists(Path.Combine(installPath, "steamclient.dll")))
                    {
                        steps.Add(new Step("Installing steamclient", async () =>
                        {
                            await DownloadAndUnZip(await GetSteamCMD("steamcmd_bins_win64.zip"), installPath, "");
                        }));
                    }
                }
                foreach (var game in allGames)
                {
                    // Depots and folder are read on the UI thread before capture. For example, Uid
                    // "1;2" makes the step run the downloader twice.
                    var depots = game.Uid.Split(';');
                    var gameDir = game.Name;
                    addStep(game, async () =>
                    {
                        foreach (var depot in depots)
                        {
                            // Trailing backslashes are trimmed and two are appended before the
                            // closing quote. Under Windows argument parsing, C:\Games\ therefore
                            // becomes -dir "C:\Games\\", which yields C:\Games\ without escaping
                            // the quote.
                            await DepotDownloader(ddExe, "-app 90 -depot " + depot + " -branch steam_legacy -dir \"" + installPath.TrimEnd('\\') + "\\\\\"");
                        }

                        // The checkbox instance identifies the game, and it is captured per
                        // iteration of the foreach loop.
                        if (game == hlds)
                        {
                            await DownloadFile(appSettings["swds.dll"].Value, Path.Combine(installPath, "swds.dll"));
                            await DownloadFile(appSettings["swds.pdb"].Value, Path.Combine(installPath, "swds.pdb"));
                            await DownloadFile(appSettings["steam_api.dll"].Value, Path.Combine(installPath, "steam_api.dll"));
                        }
                        if (game == cstrike || game == czero)
                        {
                            await DownloadFile(appSettings["cstrike-mp.dll"].Value, Path.Combine(installPath, gameDir, "dlls", "mp.dll"));
                            await DownloadFile(appSettings["cstrike-mp.pdb"].Value, Path.Combine(installPath, gameDir, "dlls", "mp.pdb"));
                        }
                        if (game == ricochet)
                        {
                            await DownloadFile(appSettings["ricochet-mp.dll"].Value, Path.Combine(installPath, gameDir, "dlls", "mp.dll"));
                            await DownloadFile(appSettings["ricochet-mp.pdb"].Value, Path.Combine(installPath, gameDir, "dlls", "mp.pdb"));
                            await DownloadFile(appSettings["ricochet-male2.mdl"].Value, Path.Combine(installPath, gameDir, "models", "player", "male2", "male2.mdl"));
                        }
                    });
                }

                addStep(ents, async () =>
                {
                    await DownloadAndUnZip(appSettings["ents"].Value, installPath, "ents-master/");
                });

                // Checkbox state is read here on the UI thread because the step body runs on the
                // thread pool.
                var hasCzero = czero.IsChecked ?? false;
                addStep(crossplay, async () =>
                {
                    using (var stream = new MemoryStream(Properties.Resources.CrossPlayZip))
                    using (var archive = new ZipArchive(stream))
                    {
                        ExtractAndOverwrite(archive, Path.Combine(installPath, "crossplay"), "");
                        // Without that game selected, both names are removed from the bundled
                        // JSON. This depends on the exact text ", \"name\"" appearing in the file.
                        if (!hasCzero)
                        {
                            var file = Path.Combine(installPath, "crossplay", "crossplay.json");
                            File.WriteAllText(file,
                                File.ReadAllText(file)
                                    .Replace(", \"spetsnaz\"", "")
                                    .Replace(", \"militia\"", ""));
                        }
                    }
                });

                // Captured on the UI thread for the same reason as hasCzero.
                var installRicoChatSlot = ricochet.IsChecked ?? false;
                addStep(crossplayAmxx, async () =>
                {
                    // Metamod goes first so its addons/metamod folder exists before config.ini and
                    // plugins.ini are written there. The AMX Mod X files and the liblist.gam
                    // redirect to metamod follow.
                    await InstallMetamod(installPath, "crossplay");
                    AddLine(Path.Combine(installPath, "crossplay", "addons", "metamod", "config.ini"), "gamedll dlls/crossplay.dll");
                    if (installRicoChatSlot)
                    {
                        await DownloadFile(appSettings["ricochatslot_mm.dll"].Value, Path.Combine(installPath, "crossplay", "addons", "ricochatslot", "ricochatslot_mm.dll"));
                        AddLine(Path.Combine(installPath, "crossplay", "addons", "metamod", "plugins.ini"), "win32 addons/ricochatslot/ricochatslot_mm.dll");
                    }

                    await DownloadAndUnZip(appSettings["amxmodx"].Value, Path.Combine(installPath, "crossplay"), "");
                    AddLine(Path.Combine(installPath, "crossplay", "addons", "metamod", "plugins.ini"), "win32 addons/amxmodx/dlls/amxmodx_mm.dll");
                    PatchLiblistGam(installPath, "crossplay", "addons/metamod/metamod.dll");
                    // The module line uses a relative path from the AMX Mod X configs folder back
                    // up to the game's dlls folder.
                    AddLine(Path.Combine(installPath, "crossplay", "addons", "amxmodx", "configs", "modules.ini"), @">..\..\..\dlls\crossplay.dll");

                    await DownloadAndUnZip(appSettings["reapi"].Value, Path.Combine(installPath, "crossplay"), "");

                    using (var stream = new MemoryStream(Properties.Resources.CrossPlayZip))
                    using (var archive = new ZipArchive(stream))
                    {
                        // Each .amxx file in the bundled archive is listed in plugins.ini by file
                        // name only, whatever its folder inside the zip.
                        foreach (var e in archive.Entries.Where(e => e.Name.EndsWith(".amxx")))
                        {
                            AddLine(Path.Combine(installPath, "crossplay", "addons", "amxmodx", "configs", "plugins.ini"), e.Name);
                        }
                    }
                });

                addStep(crossbot, async () =>
                {
                    await DownloadAndUnZip(appSettings["crossbot"].Value, Path.Combine(installPath, "crossplay"), "");
                    await DownloadAndUnZip(appSettings["crossbot-navs"].Value, Path.Combine(installPath, "crossplay"), "");
                    // Registers the bot plugin with metamod after both archives are extracted into
                    // the crossplay folder.
                    AddLine(Path.Combine(installPath, "crossplay", "addons", "metamod", "plugins.ini"), "win32 addons/crossbot/crossbot_mm.dll");
                });

                addStep(crossfastdl, async () =>
                {
                    await DownloadAndUnZip(appSettings["crossfastdl"].Value, Path.Combine(installPath, "crossfastdl"), "");
                });

                addStep(shortcut, async () =>
                {
                    // The shortcut points at the launcher in the crossplay folder and uses that
                    // folder as its working directory. It is saved on the current user's desktop.
                    using (var shortcut = new WindowsShortcut()
                    {
                        Path = Path.Combine(installPath, "crossplay", "Launcher.exe"),
                        WorkingDirectory = Path.Combine(installPath, "crossplay"),
                        Description = "Northwind CrossPlay launcher",
                    })
                    {
                        shortcut.Save(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "Northwind CrossPlay.lnk"));
                    }
                });

                progress.Visibility = Visibility.Visible;
                // Maximum is one more than the step count and Value starts at 1, so the bar fills
                // completely after the last step. With 3 steps, the bar runs from 1 to 4.
                progressBar.Maximum = steps.Count + 1;
                progressBar.Value = 1;

                foreach (var step in steps)
                {
                    // Shows the count before the step runs, so the first of three steps reads "1 /
                    // 3".
                    progressText.Content = $"{progressBar.Value} / {steps.Count}\t{step.Label}";
                    // Runs on the thread pool to keep the UI responsive. A thrown exception skips
                    // every remaining step and reaches the catch below.
                    await Task.Run(step.Action);
                    progressBar.Value++;
                }

                MessageBox.Show(this, "Done!");
            }
            catch (Exception ex)
            {
                // Shows the full exception text, including the stack trace.
                MessageBox.Show(this, ex.ToString(), "Install failed!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and on failure, handing the bar back to the music display and
                // re-enabling the window.
                progress.Visibility = Visibility.Hidden;
                installing = false;
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Finds controls by reflecting over the window's non-public instance fields, where WPF
        /// generates fields for named XAML elements. It matches only fields whose declared type is
        /// exactly T and skips null values.
        /// </summary>
        IEnumerable<T> GetControls<T>()
        {
            return GetType().
                GetFields(BindingFlags.NonPublic | BindingFlags.Instance).
                Where(f => f.FieldType == typeof(T)).
                Select(f => (T)f.GetValue(this)).
                Where(c => c != null);
        }

        private void deselect_Click(object sender, RoutedEventArgs e)
        {
            // Affects every named CheckBox, including the option boxes as well as the game boxes.
            foreach (var checkBox in GetControls<CheckBox>())
            {
                checkBox.IsChecked = false;
            }
        }

        private void select_Click(object sender, RoutedEventArgs e)
        {
            foreach (var checkBox in GetControls<CheckBox>())
            {
                checkBox.IsChecked = true;
            }
        }

        /// <summary>
        /// Created lazily on the first music click and kept for the life of the window. The reader
        /// and player are reused across pauses and restarts.
        /// </summary>
        Stream audioStream;
        Mp3FileReader audioFile;
        WaveOutEvent outputDevice;

        /// <summary>
        /// Acts as a toggle: playing pauses; stopped rewinds, initialises the player, reads the tag
        /// and starts the monitor; paused falls through to Play and resumes.
        /// </summary>
        private void music_Click(object sender, RoutedEventArgs e)
        {
            if (outputDevice == null)
            {
                outputDevice = new WaveOutEvent();
            }

            if (audioStream == null)
            {
                audioStream = new MemoryStream(Properties.Resources.Music);
            }

            if (audioFile == null)
            {
                audioFile = new Mp3FileReader(audioStream);
            }

            if (outputDevice.PlaybackState == PlaybackState.Playing)
            {
                outputDevice.Pause();
                return;
            }
            else if (outputDevice.PlaybackState == PlaybackState.Stopped)
            {
                audioFile.Position = 0;
                outputDevice.Init(audioFile);
                var songName = "";
                // The tag is read from the same resource bytes. songName becomes "Artist — Title",
                // or stays empty when there is no v2 tag.
                using (var mp3 = new Mp3(Properties.Resources.Music, Mp3Permissions.Read))
                {
                    var tag = mp3.GetTag(Id3TagFamily.Version2X);
                    if (tag != null)
                    {
                        songName = $"{tag.Artists} — {tag.Title}";
                    }
                }
                // Waits for Play below to leave the Stopped state, then copies the position to the
                // bar every 0.1 s through the Dispatcher. It skips updates while installing and
                // hides the bar once playback stops.
                Task.Run(async () =>
                {
                    while (outputDevice.PlaybackState == PlaybackState.Stopped)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(0.1));
                    }
                    while (outputDevice.PlaybackState != PlaybackState.Stopped)
                    {
                        if (!installing)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                progress.Visibility = Visibility.Visible;
                                progressText.Content = songName;

                                progressBar.Maximum = audioFile.Length;
                                progressBar.Value = audioFile.Position;
                            });
                        }
                        await Task.Delay(TimeSpan.FromSeconds(0.1));
                    }
                    if (!installing)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            progress.Visibility = Visibility.Hidden;
                        });
                    }
                });
            }

            outputDevice.Play();
        }

        private void progressBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Seeking is disabled while the bar is showing install progress.
            if (installing)
            {
                return;
            }

            var x = e.GetPosition(progressBar).X;
            if (x < 0)
                x = 0;
            if (x > progressBar.ActualWidth)
                x = progressBar.ActualWidth;

            // Maps the clamped click position to a proportional position in the stream. A click at
            // 50 on a 200-wide bar with Length 4,000,000 sets Position to 1,000,000.
            audioFile.Position = (long)((x / progressBar.ActualWidth) * audioFile.Length);
        }

        /// <summary>
        /// Set only for the duration of install_Click. The music monitor and the seek handler check
        /// it so they leave the shared progress bar alone.
        /// </summary>
        bool installing;
    }
}
