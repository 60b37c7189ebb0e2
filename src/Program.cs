using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace MageLauncher
{
    public static class Program
    {
        public static MainForm MainForm;

        /// <summary>
        /// The launcher's folder, ending in a separator.
        /// </summary>
        public static string BaseDirectory = Application.StartupPath + Path.DirectorySeparatorChar;

        public static bool ShowExtraDebugMessages;

        /// <summary>
        /// The chosen game: "Mage", "Splat" or "Spell".
        /// </summary>
        public static string GameSelected = "Mage";

        [STAThread]
        public static void Main(string[] args)
        {
            ShowExtraDebugMessages = args.Contains("-debug");

            Application.EnableVisualStyles();
            MainForm = new MainForm();
            Application.Run(MainForm);
        }
    }
}
