/*
 * Tests the patch and launch flow end to end. A PatchServer serves the launcher's version, and
 * version 3 for every game, at the URLs from the resources. Game folders are created under the
 * launcher's folder with a copy of Game.exe and a version.txt. Each test builds the main form, and
 * most show it and wait until the game checks enable the button. The tests then check statuses,
 * chat log lines, installing a zipped patch, handling a failed install and starting a game.
 * Dispose stops the server, disposes the form and deletes every game folder.
 */
using System;
using System.IO;
using System.Text;
using Ionic.Zip;
using MageLauncher.Properties;
using Xunit;

namespace MageLauncher.Tests
{
    public sealed class PatchTests : IDisposable
    {
        private static readonly string[] Games = { "Magestorm", "Splatterball", "Spellbinder" };
        /// <summary>
        /// Copied into game folders and zipped patches as each game's executable.
        /// </summary>
        private static readonly string StandInGame = Program.BaseDirectory + "Game.exe";
        private readonly PatchServer _server = new PatchServer();

        public PatchTests()
        {
            // Static settings persist between tests, so each constructor resets them to Magestorm
            // with extra debug messages off.
            Program.GameSelected = "Mage";
            Program.ShowExtraDebugMessages = false;
            // Serving the launcher's own version lets the launcher version check pass.
            _server.Add(Resources.URL_PatcherLauncher_Version, Encoding.ASCII.GetBytes(Resources.Launcher_Version));

            foreach (var game in Games)
            {
                // Every game is served as version 3, so an installed version.txt with any other
                // value counts as out of date.
                _server.Add(Resources.ResourceManager.GetString($"URL_{game}_Version"), Encoding.ASCII.GetBytes("3"));
            }
        }

        public void Dispose()
        {
            _server.Dispose();
            // Program.MainForm is set by Launcher.NewMainForm, which every test calls.
            Program.MainForm.Dispose();

            foreach (var game in Games)
            {
                if (Directory.Exists(Program.BaseDirectory + game))
                {
                    Directory.Delete(Program.BaseDirectory + game, true);
                }
            }
        }

        /// <summary>
        /// Creates a folder named after the game holding the game's .exe and version.txt, which the
        /// game check then reports as installed.
        /// </summary>
        private static void Install(string game, string version)
        {
            Directory.CreateDirectory(Program.BaseDirectory + game);
            File.Copy(StandInGame, $"{Program.BaseDirectory}{game}/{game}.exe");
            File.WriteAllText($"{Program.BaseDirectory}{game}/version.txt", version);
        }

        private static MainForm StartLauncher()
        {
            var form = Launcher.NewMainForm();
            form.Show();
            // The button is enabled only at the end of CheckGames, so this waits until the
            // launcher and game checks are done.
            Assert.True(Launcher.WaitFor(() => form.PlayPatchButton.Enabled));
            return form;
        }

        [Fact]
        public void LauncherUpToDate()
        {
            var form = Launcher.NewMainForm();

            // Called directly, without showing the form, so only the launcher check runs.
            Assert.True(Patch.CheckLauncherVersion());
            Assert.Equal("Launcher up to date! Checking Games...", form.PatchStatusLabel.Text);
        }

        [Fact]
        public void GameChecksSetStatusAndPlayButtonTexts()
        {
            // With debug messages on, the version results also appear in the chat log checked
            // below.
            Program.ShowExtraDebugMessages = true;
            Install("Magestorm", "3");
            // Splatterball at version 2 against the served 3 needs an update, and Spellbinder
            // stays uninstalled.
            Install("Splatterball", "2");

            var form = StartLauncher();

            Assert.Equal(new[] { "Installed", "Update Required", "Not Installed" },
                new[] { form.MagestormStatus.Text, form.SplatterballStatus.Text, form.SpellbinderStatus.Text });
            Assert.Equal(new[] { "Play Game", "Update Game", "Install Game" },
                new[] { form.MagestormPlayButtonText, form.SplatterballPlayButtonText, form.SpellbinderPlayButtonText });
            Assert.Contains("Magestorm is up to date!", form.GlobalChatLogBox.Text);
            Assert.Contains("Splatterball is out of date. LVersion=2 SVersion=3", form.GlobalChatLogBox.Text);
        }

        [Fact]
        public void InstallsTheChosenGameFromTheServedZip()
        {
            byte[] patch;
            using (var zip = new ZipFile())
            using (var stream = new MemoryStream())
            {
                // The zip's root holds what an install needs: version.txt and the game executable.
                zip.AddEntry("version.txt", "3");
                zip.AddEntry("Splatterball.exe", File.ReadAllBytes(StandInGame));
                zip.Save(stream);
                patch = stream.ToArray();
            }
            _server.Add(Resources.URL_Splatterball_Patch, patch);
            var form = StartLauncher();

            form.SplatterballChoice.Checked = true;
            Assert.Equal("Install Game", form.PlayPatchButton.Text);
            // The asserts follow with no waiting, so the click completes the install before it
            // returns.
            form.PlayPatchButton.PerformClick();

            Assert.Equal("3", File.ReadAllText(Program.BaseDirectory + "Splatterball/version.txt"));
            Assert.True(File.Exists(Program.BaseDirectory + "Splatterball/Splatterball.exe"));
            Assert.Equal("Installed", form.SplatterballStatus.Text);
            Assert.Equal("Splatterball Installed Successfully!", form.PatchStatusLabel.Text);
            Assert.Equal("Play Game!", form.PlayPatchButton.Text);
            // The progress bar's Value ends at the zip's byte count.
            Assert.Equal(patch.Length, form.ProgressBar.Value);
        }

        [Fact]
        public void FailedInstallEnablesTheButtonAgain()
        {
            var form = StartLauncher();

            // No patch is served for Magestorm, the default choice, so the download fails and the
            // button comes back enabled with its old text.
            form.PlayPatchButton.PerformClick();

            Assert.True(form.PlayPatchButton.Enabled);
            Assert.Equal("Install Game", form.PlayPatchButton.Text);
            Assert.Equal("Updating Magestorm failed!", form.PatchStatusLabel.Text);
        }

        [Fact]
        public void PlaysTheChosenGameFromItsFolder()
        {
            Install("Spellbinder", "3");
            var form = StartLauncher();

            // Checking the radio button runs OnGameChoiceChanged, which switches the selection and
            // the button text.
            form.SpellbinderChoice.Checked = true;
            Assert.Equal("Play Game", form.PlayPatchButton.Text);
            form.PlayPatchButton.PerformClick();

            Assert.Equal("Game Launched!", form.PatchStatusLabel.Text);
            Assert.True(Launcher.WaitFor(() => File.Exists(Program.BaseDirectory + "Spellbinder/started.txt")));
            // started.txt is written to the game's working directory, and its text ending in
            // Spellbinder shows that the game was started in its own folder.
            Assert.EndsWith("Spellbinder", File.ReadAllText(Program.BaseDirectory + "Spellbinder/started.txt"));
        }
    }
}
