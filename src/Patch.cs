/*
 * Checks launcher and game versions against files downloaded from the web, installs game updates
 * from a zip, and starts installed games, reporting progress on the main form.
 * CheckLauncherVersion creates the shared WebClientEx and hooks its progress event to the form's
 * progress bar; the server-version and download methods call that client. Versions are compared as
 * exact strings, so a line read from version.txt matches only a server file with identical text
 * and no trailing newline. Most failures in downloads and checks are caught and turned into null
 * or false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Helper;
using System.Text;
using Ionic.Zip;
using Helper.Timing;
using System.Drawing;
using System.Net.Cache;

namespace MageLauncher
{
    public static class Patch
    {
        /// <summary>
        /// Assigned in CheckLauncherVersion and used by the download methods below.
        /// </summary>
        public static WebClientEx Web;
        public static bool ForceUpdate = false;

        /// <summary>
        /// Check whether the current version of the launcher is up to date.
        /// </summary>
        /// <returns>True if the launcher is up to date, otherwise false</returns>
        public static bool CheckLauncherVersion()
        {
            // The no-cache policy makes each version check fetch fresh data, and an empty WebProxy
            // sends requests directly rather than through the system proxy.
            Web = new WebClientEx
            {
                CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore),
                Proxy = new WebProxy(),
                Encoding = Encoding.Default
            };

            // Every download through this client, including the game zip, drives the form's
            // progress bar through this handler.
            Web.DownloadProgressChanged += OnWebDownloadProgressChanged;


            // Get local Patcher Version
            // This information is located in the Properties.Resources as Launcher_Version.
            string localPatcherVersion = GetPatcherLocalVersion();

            // Get Server Patcher Version
            // Get the server version information for patcher.
            // This information is located in the Properties.Resources as URL_PatcherLauncher_Version.
            // This is to check and make sure that the patcher launcher itself is up to date.
            string serverPatcherVersion = GetPatcherServerVersion();

            // Reset the progress bar status
            Program.MainForm.ProgressBar.Value = 0;
            Program.MainForm.ProgressBar.Refresh();

            // GetPatcherServerVersion returns null when its download fails, and null never equals
            // the local string, so a failed check also reports the launcher as outdated and opens
            // the download page.
            if (localPatcherVersion != serverPatcherVersion)
            {
                string newLauncherMessage = $"Your Launcher Program is out of date.\nPlease Download the newest client.\nLVersion={localPatcherVersion} SVersion={serverPatcherVersion}";
                System.Windows.Forms.MessageBox.Show(newLauncherMessage, Properties.Resources.MessageBox_Title_Patch_Error, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Process.Start(@"http://www.launcher-site.example/Download.php");
                return false;
            }

            if (Program.ShowExtraDebugMessages)
            {
                string debugMessage = $"Launcher Program: LVersion={localPatcherVersion} SVersion={serverPatcherVersion}";
                Program.MainForm.GlobalChatLogBox.WriteMessage(debugMessage, Color.White);
            }

            Program.MainForm.PatchStatusLabel.Text = @"Launcher up to date! Checking Games...";

            return true;
        }

        /// <summary>
        /// Returns true only when the first line of the game's local version.txt exactly matches
        /// the whole server file. A missing local file gives "" and a failed download gives null,
        /// which never matches.
        /// </summary>
        public static bool CheckGameVersion(string GameFolder, string ServerVersionURL, string GameName)
        {
            // Get local Game Version
            // This information is located in Program.BaseDirectory/GameFolder/version.txt.
            string localGameVersion = GetGameLocalVersion(GameFolder);

            // Get Server Game Version
            // This information is downloaded from ServerVersionURL.
            string serverGameVersion = GetGameServerVersion(ServerVersionURL);

            // Reset the progress bar status
            Program.MainForm.ProgressBar.Value = 0;
            Program.MainForm.ProgressBar.Refresh();

            if (localGameVersion != serverGameVersion)
            {
                if (Program.ShowExtraDebugMessages)
                {
                    string debugMessage = $"{GameName} is out of date. LVersion={localGameVersion} SVersion={serverGameVersion}";
                    Program.MainForm.GlobalChatLogBox.WriteMessage(debugMessage, Color.Red);
                }
                return false;
            }

            if (Program.ShowExtraDebugMessages)
            {
                string debugMessage = $"{GameName} is up to date!";
                Program.MainForm.GlobalChatLogBox.WriteMessage(debugMessage, Color.White);
            }

            return true;
        }


        public static void OnWebDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            Program.MainForm.ProgressBar.Max = e.TotalBytesToReceive;
            Program.MainForm.ProgressBar.Value = e.BytesReceived;
            Program.MainForm.ProgressBar.Refresh();
        }

        /// <summary>
        /// Comes from the embedded resources, so it changes only when the launcher is rebuilt.
        /// </summary>
        public static string GetPatcherLocalVersion()
        {
            return MageLauncher.Properties.Resources.Launcher_Version;
        }

        /// <summary>
        /// Gets the server version information for patcher.
        /// </summary>
        /// <returns>A string representing the patch version retrieved from the web file</returns>
        public static string GetPatcherServerVersion()
        {
            try
            {
                // The bytes are decoded as ASCII without trimming, so any trailing newline or
                // spaces in the server file become part of the version.
                var newLauncherVersionRaw = Web.DownloadDataAsyncTimeout(new Uri(Properties.Resources.URL_PatcherLauncher_Version));
                return Encoding.ASCII.GetString(newLauncherVersionRaw);
            }
            catch (Exception)
            {
                // Null marks a failed download; the comparison in CheckLauncherVersion treats it
                // as a mismatch.
                return null;
            }
        }

        /// <summary>
        /// Get the local version information for a game.
        /// </summary>
        /// <param name="GameFolder">The folder of the game</param>
        /// <returns>A string representing the version of the given game</returns>
        public static string GetGameLocalVersion(string GameFolder)
        {
            string localGameVersion;
            // Program.BaseDirectory is joined to GameFolder with no separator, so it has to end in
            // one.
            string versionFilePath = $"{Program.BaseDirectory}{GameFolder}\\version.txt";
            FileInfo versionFile = new FileInfo(versionFilePath);

            if (Program.ShowExtraDebugMessages)
            {
                Program.MainForm.GlobalChatLogBox.WriteMessage("Looking For Local Version Information...", Color.White);
                Program.MainForm.GlobalChatLogBox.WriteMessage(versionFilePath, Color.White);
            }

            // Check if the file exists. If it doesn't, default to an empty string
            if (versionFile.Exists)
            {
                // Only the first line is read; an empty file makes ReadLine return null rather
                // than "".
                using (FileStream fs = File.Open(versionFile.FullName, FileMode.Open))
                {
                    using (StreamReader sr = new StreamReader(fs))
                    {
                        localGameVersion = sr.ReadLine();
                    }
                }
            }
            else
            {
                localGameVersion = "";
            }
            
            if (Program.ShowExtraDebugMessages) Program.MainForm.GlobalChatLogBox.WriteMessage($"Local Version Detected=[{localGameVersion}]", Color.White);

            return localGameVersion;
        }

        /// <summary>
        /// Get the version information from a web file.
        /// </summary>
        /// <param name="URLToGameVersion"></param>
        /// <returns>A string containing the version of the given game</returns>
        public static string GetGameServerVersion(string URLToGameVersion)
        {
            // The Uri is built inside the try, so a malformed URL yields null just like a failed
            // download.
            try
            {
                var serverGameVersion = Encoding.ASCII.GetString(Web.DownloadDataAsyncTimeout(new Uri(URLToGameVersion)));

                if (Program.ShowExtraDebugMessages) Program.MainForm.GlobalChatLogBox.WriteMessage($"Server Version Detected=[{serverGameVersion}]", Color.White);

                return serverGameVersion;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Installation is judged only by whether the executable exists; invalid path characters or
        /// access errors also return false.
        /// </summary>
        public static bool IsGameInstalled(string GameFullName, string GameFolder, string GameExecutableFileName)
        {
            try
            {
                string gameLocation = $"{Program.BaseDirectory}{GameFolder}\\{GameExecutableFileName}";
                FileInfo file = new FileInfo(gameLocation);

                if (Program.ShowExtraDebugMessages) Program.MainForm.GlobalChatLogBox.WriteMessage($"Checking Location: [{gameLocation}]", Color.White);

                if (file.Exists)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Downloads the patch zip to a fixed temp file, extracts it over the game folder, deletes
        /// the zip, and then updates the button and the labels for the selected game.
        /// </summary>
        public static bool DownloadAndUpdateGame(string URLToGamePatch, string GameFolder, string GameName)
        {

            try
            {
                // The button is disabled first so no second update or launch can start while files
                // are being replaced; it is enabled again only on the success path.
                Program.MainForm.PlayPatchButton.Enabled = false;
                Program.MainForm.PlayPatchButton.Text = "Updating...";

                // Every game downloads to this same temp file name, and the file is deleted after
                // extraction.
                var tempDestinationDirectoryAndFile =
                    new FileInfo(System.IO.Path.GetTempPath() + @"\GamePatch.zip");
                var urlReference = new Uri(URLToGamePatch);

                if (tempDestinationDirectoryAndFile.Directory != null && !tempDestinationDirectoryAndFile.Directory.Exists)
                {
                    tempDestinationDirectoryAndFile.Directory.Create();
                }

                Program.MainForm.PatchStatusLabel.Text = $@"Downloading the latest version of {GameName}...";

                // Extracting right after this call relies on it returning only once the file is
                // fully written.
                Web.DownloadFileAsyncTimeout(urlReference, tempDestinationDirectoryAndFile.FullName);

                Program.MainForm.PatchStatusLabel.Text = $@"Installing the latest version of {GameName}...";

                using (var zip = new ZipFile(tempDestinationDirectoryAndFile.FullName))
                {
                    // Files with the same name in the game folder are overwritten without
                    // prompting; files not in the zip are left in place.
                    zip.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
                    zip.Encryption = EncryptionAlgorithm.None;

                    string extractLocation = $@"{Program.BaseDirectory}\{GameFolder}";

                    zip.ExtractAll(extractLocation);
                }

                File.Delete(tempDestinationDirectoryAndFile.FullName);

                Program.MainForm.PlayPatchButton.Text = @"Play Game!";

                // The labels are chosen by Program.GameSelected, not GameName, matched against
                // exact strings; any other value leaves the per-game labels unchanged.
                if (Program.GameSelected.Equals("Mage"))
                {
                    Program.MainForm.MagestormStatus.Text = @"Installed";
                    Program.MainForm.PatchStatusLabel.Text = @"Magestorm Installed Successfully!";
                    Program.MainForm.MagestormPlayButtonText = "Play Game";
                }

                if (Program.GameSelected.Equals("Splat"))
                {
                    Program.MainForm.SplatterballStatus.Text = @"Installed";
                    Program.MainForm.PatchStatusLabel.Text = @"Splatterball Installed Successfully!";
                    Program.MainForm.SplatterballPlayButtonText = "Play Game";
                }

                if (Program.GameSelected.Equals("Spell"))
                {
                    Program.MainForm.SpellbinderStatus.Text = @"Installed";
                    Program.MainForm.PatchStatusLabel.Text = @"Spellbinder Installed Successfully!";
                    Program.MainForm.SpellbinderPlayButtonText = "Play Game";
                }

                Program.MainForm.PlayPatchButton.Enabled = true;
                Program.MainForm.PlayPatchButton.Text = @"Play Game!";
            }
            catch (Exception)
            {
                // Any failure along the way returns false, and the button keeps the disabled
                // "Updating..." state it reached.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false after showing an error box if the start fails. The working directory is
        /// set to the game folder so the game finds its files by relative path.
        /// </summary>
        public static bool StartGame(string GameName, string GameFolder, string GameExecutableFile)
        {
            if (Process.GetProcessesByName(GameExecutableFile).Length > 0)
            {
            }

            Program.MainForm.PatchStatusLabel.Text = "Launching Game...";

            TimeHelper.SpinApplication(1000);

            // The path is built from Application.StartupPath, while the install and version checks
            // use Program.BaseDirectory. Both must name the same folder for the launched game to
            // be the installed one.
            string startupPath = Application.StartupPath;

            var appPath = $@"{startupPath}\{GameFolder}\{GameExecutableFile}";

            ProcessStartInfo info = new ProcessStartInfo(appPath);
            info.WorkingDirectory = $@"{startupPath}\{GameFolder}";
            Process app = new Process();
            app.StartInfo = info;

            try
            {
                if (app.Start())
                {
                    Program.MainForm.PatchStatusLabel.Text = @"Game Launched!";
                    return true;
                }

                // A false return from Start is turned into an exception so it reaches the same
                // error message as a failed start.
                throw new ApplicationException();
            }
            catch (Exception e)
            {
                System.Windows.Forms.MessageBox.Show($"{Properties.Resources.MessageBox_Message_Error_Launching}{Environment.NewLine}{e.Message}", Properties.Resources.MessageBox_Title_Launcher, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally
            {
                // Disposing releases only the Process object; the started game keeps running.
                app.Dispose();
            }
        }
    }
}
