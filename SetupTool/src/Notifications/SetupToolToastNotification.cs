/*
 * Shows a Windows toast built from an array of text lines and a logo image, choosing a template by
 * line count, and raises OnActivated when the toast is clicked. Only ArgumentNullException and
 * AmbiguousMatchException are caught and logged; other exceptions reach the caller.
 */
using System;
using System.IO;
using System.Reflection;
using Windows.UI.Notifications;

namespace SetupTool.Notifications
{
    /// <summary>
    /// Toast notification.
    /// </summary>
    public class SetupToolToastNotification
    {
        /// <summary>
        /// Handler for event click
        /// </summary>
        public event EventHandler OnActivated;
        private readonly string[] _lines;

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="lines"></param>
        public SetupToolToastNotification(string[] lines)
        {
            _lines = lines;
        }

        /// <summary>
        /// Show toast notification
        /// </summary>
        public void ShowNotification()
        {
            try
            {
                // The notifier is keyed by the assembly title, which is null when the assembly has
                // no title attribute.
                var applicationId = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                var toast = BuildWinToastNotification();
                // The handler is attached before Show so it is in place when the toast appears.
                toast.Activated += ToastActivated;
                var notifier = ToastNotificationManager.CreateToastNotifier(applicationId);
                notifier.Show(toast);
            }
            catch (ArgumentNullException ex)
            {
                logger.Error(ex);
            }
            catch (AmbiguousMatchException ex)
            {
                logger.Error(ex);
            }
        }

        private void ToastActivated(Windows.UI.Notifications.ToastNotification sender, object e)
        {
            // Subscribers get this notification as sender and null event args, not the toast
            // object.
            OnActivated?.Invoke(this, null);
        }

        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        private ToastNotification BuildWinToastNotification()
        {
            var projPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The logo path is built from the entry assembly's folder, not the executing one.
            var image = $"file:///{projPath}/Resources/logo_notification.png";
            // Get line count
            int numberOfArgs = _lines.Length;
            // Can't have more than 3 lines
            if (numberOfArgs > 3)
            {
                numberOfArgs = 3;
            }
            // Zero or one line picks template 01, two lines pick 02, and three or more pick 04,
            // the one with three text slots.
            var template = numberOfArgs switch
            {
                2 => ToastTemplateType.ToastImageAndText02,
                3 => ToastTemplateType.ToastImageAndText04,
                4 => ToastTemplateType.ToastImageAndText04,
                _ => ToastTemplateType.ToastImageAndText01,
            };
            var notification = ToastNotificationManager.GetTemplateContent(template);
            var toastTextElements = notification.GetElementsByTagName("text");
            // The loop runs over the template's text slots and fills them from the lines in order;
            // five lines cap to three, pick template 04 with its three slots, and lines four and
            // five are dropped.
            for (int i = 0; i < toastTextElements.Length; i++)
            {
                toastTextElements[i].AppendChild(notification.CreateTextNode(_lines[i]));
            }
            var toastImageElements = notification.GetElementsByTagName("image");
            // Only the first image element gets the logo as its src.
            if (toastImageElements.Count > 0)
            {
                toastImageElements[0].Attributes.GetNamedItem("src").NodeValue = image;
            }
            return new ToastNotification(notification);
        }
    }
}
