/*
 * Builds the launcher window in code and drives its flow. Once shown, it opens the server
 * connection and checks the launcher version, closing if that fails. It then checks each game's
 * install and version to set a status label and a remembered button text. The three radio buttons
 * carry short game keys in their Tag and write the chosen key to Program.GameSelected, which both
 * selector properties read to pick the full name and the button text. The single button starts the
 * chosen game or downloads its patch, depending on whether its remembered text is "Play Game".
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MageLauncher.Properties;

namespace MageLauncher
{
    public class MainForm : Form
    {
        /// <summary>
        /// Tag holds the short key stored in Program.GameSelected, and the row index places each
        /// choice 30 pixels below the one before.
        /// </summary>
        public readonly RadioButton MagestormChoice = GameChoice("Magestorm", "Mage", 0);
        public readonly RadioButton SplatterballChoice = GameChoice("Splatterball", "Splat", 1);
        public readonly RadioButton SpellbinderChoice = GameChoice("Spellbinder", "Spell", 2);
        public readonly Label MagestormStatus = GameStatus(0);
        public readonly Label SplatterballStatus = GameStatus(1);
        public readonly Label SpellbinderStatus = GameStatus(2);
        public readonly Button PlayPatchButton = new Button { Location = new Point(12, 110), Size = new Size(278, 30), Enabled = false };
        public readonly ChatLogBox GlobalChatLogBox = new ChatLogBox { Location = new Point(12, 150), Size = new Size(600, 220), ReadOnly = true, BackColor = Color.Black, ForeColor = Color.White };
        public readonly Label PatchStatusLabel = new Label { Location = new Point(12, 380), Size = new Size(600, 20), Text = @"Checking Launcher..." };
        public readonly LauncherProgressBar ProgressBar = new LauncherProgressBar { Location = new Point(12, 405), Size = new Size(600, 20) };

        /// <summary>
        /// Set by CheckGames and null until it runs; the selected one decides what the button does.
        /// </summary>
        public string MagestormPlayButtonText;
        public string SplatterballPlayButtonText;
        public string SpellbinderPlayButtonText;

        public MainForm()
        {
            Text = Resources.MessageBox_Title_Launcher;
            ClientSize = new Size(624, 437);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            foreach (var choice in new[] { MagestormChoice, SplatterballChoice, SpellbinderChoice })
            {
                // The choice matching the current key is checked before the handler is attached,
                // so this first check does not fire OnGameChoiceChanged.
                choice.Checked = (string) choice.Tag == Program.GameSelected;
                choice.CheckedChanged += OnGameChoiceChanged;
            }

            PlayPatchButton.Click += OnPlayPatchButtonClick;

            Controls.AddRange(new Control[]
            {
                MagestormChoice, SplatterballChoice, SpellbinderChoice, MagestormStatus, SplatterballStatus, SpellbinderStatus,
                PlayPatchButton, GlobalChatLogBox, PatchStatusLabel, ProgressBar
            });
        }

        /// <summary>
        /// Rows 0, 1 and 2 give y positions 12, 42 and 72; the status labels sit 4 pixels lower on
        /// the same rows.
        /// </summary>
        private static RadioButton GameChoice(string gameName, string gameSelected, int row)
        {
            return new RadioButton { Text = gameName, Tag = gameSelected, Location = new Point(12, 12 + row * 30), Size = new Size(120, 24) };
        }

        private static Label GameStatus(int row)
        {
            return new Label { Location = new Point(140, 16 + row * 30), Size = new Size(150, 20), Text = @"Checking..." };
        }

        /// <summary>
        /// Any key other than "Splat" or "Spell" falls back to Magestorm, matching the default case
        /// in SelectedPlayButtonText.
        /// </summary>
        private string SelectedGameName
        {
            get
            {
                switch (Program.GameSelected)
                {
                    case "Splat":
                        return "Splatterball";
                    case "Spell":
                        return "Spellbinder";
                    default:
                        return "Magestorm";
                }
            }
        }

        private string SelectedPlayButtonText
        {
            get
            {
                switch (Program.GameSelected)
                {
                    case "Splat":
                        return SplatterballPlayButtonText;
                    case "Spell":
                        return SpellbinderPlayButtonText;
                    default:
                        return MagestormPlayButtonText;
                }
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            Network.Server = new ServerConnection();

            // A false result closes the window, which ends Application.Run in Program.Main, and
            // the game checks are skipped.
            if (!Patch.CheckLauncherVersion())
            {
                Close();
                return;
            }

            CheckGames();
        }

        /// <summary>
        /// Sets each game's status and play-button text from its installation and version.
        /// </summary>
        public void CheckGames()
        {
            // All three texts are set before SelectedPlayButtonText is read below; otherwise the
            // button text would come out empty.
            MagestormPlayButtonText = CheckGame("Magestorm", MagestormStatus);
            SplatterballPlayButtonText = CheckGame("Splatterball", SplatterballStatus);
            SpellbinderPlayButtonText = CheckGame("Spellbinder", SpellbinderStatus);

            PlayPatchButton.Text = SelectedPlayButtonText;
            // The button stays disabled from construction until this point, so no click can act on
            // texts that are not yet set.
            PlayPatchButton.Enabled = true;
            PatchStatusLabel.Text = @"Choose a game.";
        }

        private static string CheckGame(string gameName, Label status)
        {
            // A game that is not installed is never version-checked.
            if (!Patch.IsGameInstalled(gameName, gameName, gameName + ".exe"))
            {
                status.Text = @"Not Installed";
                return "Install Game";
            }

            // The version URL resource is looked up by name; for example, Spellbinder uses
            // URL_Spellbinder_Version.
            if (!Patch.CheckGameVersion(gameName, Resources.ResourceManager.GetString($"URL_{gameName}_Version"), gameName))
            {
                status.Text = @"Update Required";
                return "Update Game";
            }

            status.Text = @"Installed";
            return "Play Game";
        }

        private void OnGameChoiceChanged(object sender, EventArgs e)
        {
            var choice = (RadioButton) sender;

            // The event fires both for the choice being cleared and for the one being set, and
            // only the newly checked choice updates the selection.
            if (choice.Checked)
            {
                Program.GameSelected = (string) choice.Tag;
                PlayPatchButton.Text = SelectedPlayButtonText;
            }
        }

        private void OnPlayPatchButtonClick(object sender, EventArgs e)
        {
            var gameName = SelectedGameName;

            // The decision rests on the text stored by CheckGames, so "Install Game" and "Update
            // Game" both take the download path.
            if (SelectedPlayButtonText == "Play Game")
            {
                Patch.StartGame(gameName, gameName, gameName + ".exe");
            }
            else if (!Patch.DownloadAndUpdateGame(Resources.ResourceManager.GetString($"URL_{gameName}_Patch"), gameName, gameName))
            {
                // After a failed download, re-enables the button and restores its text from the
                // last game check.
                PlayPatchButton.Text = SelectedPlayButtonText;
                PlayPatchButton.Enabled = true;
                PatchStatusLabel.Text = $@"Updating {gameName} failed!";
            }
        }
    }
}
