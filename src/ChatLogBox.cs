using System;
using System.Drawing;
using System.Windows.Forms;

namespace MageLauncher
{
    public class ChatLogBox : RichTextBox
    {
        /// <summary>
        /// Appends a line in the given colour; safe to call from any thread.
        /// </summary>
        public void WriteMessage(string message, Color color)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, Color>(WriteMessage), message, color);
                return;
            }

            SelectionStart = TextLength;
            SelectionLength = 0;
            SelectionColor = color;
            AppendText(message + Environment.NewLine);
            ScrollToCaret();
        }
    }
}
