/*
 * Shows a notification with the given lines and runs onActivated when the user activates it.
 * Windows 7 gets a balloon notification, and Windows 8, 8.1 and 10 get a toast; on any other
 * version nothing is shown and the handler is never attached.
 */
using System;
using SetupTool.Notifications;

namespace SetupTool.Helpers
{
    public static class NotificationsHelper
    {
        public static void Display(string[] lines, EventHandler onActivated)
        {
            WinVersion winVersion = WinAPIHelper.GetWinVersion();
            if (winVersion == WinVersion.Win7)
            {
                SetupToolBalloonNotification setupToolBalloonNotification = new SetupToolBalloonNotification(lines);
                setupToolBalloonNotification.OnActivated += onActivated;
                setupToolBalloonNotification.ShowNotification();
            }
            else
            {
                if (winVersion != WinVersion.Win8 && winVersion != WinVersion.Win81 && winVersion != WinVersion.Win10)
                {
                    return;
                }
                SetupToolToastNotification setupToolToastNotification = new SetupToolToastNotification(lines);
                setupToolToastNotification.OnActivated += onActivated;
                setupToolToastNotification.ShowNotification();
            }
        }
    }
}
