/*
 * Checks the toast text built from given lines, and how a click on the shared tray icon's balloon
 * is routed to notifications.
 */
using SetupTool.Notifications;
using System.Reflection;
using System.Windows.Forms;
using Windows.UI.Notifications;
using Xunit;

namespace SetupTool.Tests
{
    /// <summary>The toast and the tray balloon that tell of a new application or firmware version.</summary>
    public class NotificationsTests
    {
        [Fact]
        public void ToastShowsEveryLineUpToThree()
        {
            new SetupToolToastNotification(new[] { "Notification", "A new version", "is available." }).ShowNotification();
            // The XML content of the toast shown last is parsed, and its text elements are
            // compared with the lines given, in order.
            var texts = System.Xml.Linq.XDocument.Parse(ToastNotificationManager.Shown.Last().Content.GetXml()).Descendants("text");
            Assert.Equal(new[] { "Notification", "A new version", "is available." }, texts.Select(t => t.Value));
        }

        [Fact]
        public void ClickOnTheTrayBalloonReachesOnlyTheNotificationShownLast()
        {
            // Program's private static tray menu is swapped for a new one by reflection, and the
            // old value is restored in the finally block.
            var program = typeof(Program).GetField("sysTrayMenu", BindingFlags.NonPublic | BindingFlags.Static);
            var before = program.GetValue(null);
            var tray = new SysTrayMenu();
            program.SetValue(null, tray);
            try
            {
                var clicked = new List<string>();
                foreach (var name in new[] { "first", "second" })
                {
                    var balloon = new SetupToolBalloonNotification(new[] { "Notification", name });
                    balloon.OnActivated += (s, e) => clicked.Add(name);
                    balloon.ShowNotification();
                }
                // Invokes NotifyIcon's protected OnBalloonTipClicked to raise the click, as a real
                // click would.
                typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray.trayIcon, new object[] { EventArgs.Empty });
                // Both balloons use the one tray icon, and only the one shown second gets the
                // click.
                Assert.Equal(new[] { "second" }, clicked);
            }
            finally
            {
                tray.trayIcon.Dispose();
                program.SetValue(null, before);
            }
        }
    }
}
