using SetupTool;
using System;
using System.Linq;

namespace SetupTool.Notifications
{
    /// <summary>
    /// Balloon notification shown from the system tray icon
    /// </summary>
    public class SetupToolBalloonNotification
    {
        /// <summary>
        /// Event handler
        /// </summary>
        public event EventHandler OnActivated;
        private string title;
        private string text;
        private int duration = 10000;
        /// <summary>The notification whose balloon the tray icon shows last.</summary>
        private static SetupToolBalloonNotification shown;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="lines"></param>
        public SetupToolBalloonNotification(string[] lines)
        {
            // Throws if lines is empty. The first entry becomes the title and the rest become the
            // body, e.g. {"A","B","C"} gives title "A" and text "B\nC".
            title = lines[0];
            text = String.Join("\n", new ArraySegment<string>(lines, 1, lines.Length - 1).AsEnumerable());
        }

        /// <summary>
        /// Show notification
        /// </summary>
        public void ShowNotification()
        {
            var balloon = Program.sysTrayMenu.trayIcon;
            if (balloon != null)
            {
                // The handler of the notification shown before is removed, so a click reaches only
                // the notification whose balloon is shown, however often it is shown.
                if (shown != null)
                    balloon.BalloonTipClicked -= shown.BalloonActivated;
                shown = this;
                balloon.BalloonTipClicked += BalloonActivated;
                balloon.ShowBalloonTip(duration, title, text, System.Windows.Forms.ToolTipIcon.Info);
            }
        }

        private void BalloonActivated(object sender, EventArgs e)
        {
            OnActivated?.Invoke(sender, e);
        }
    }
}
