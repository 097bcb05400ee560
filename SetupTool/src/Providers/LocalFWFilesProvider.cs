/*
 * Shows a file-open dialog for firmware (.fwu) files on the main form's UI thread and hands the
 * chosen path back to the calling thread. The dialog is run with BeginInvoke, and the caller
 * blocks until it closes. Any failure is logged and yields null.
 */
using System;
using System.IO;
using System.Windows.Forms;
using NLog;

namespace SetupTool.Providers
{
    public class LocalFWFilesProvider : IFilesProvider
    {
        public string Open()
        {
            try
            {
                IAsyncResult result = Program.MainForm.BeginInvoke((Func<string>)(() =>
                {
                OpenFileDialog openFileDialog1 = new OpenFileDialog();
                openFileDialog1.Filter = "Firmware files (*.fwu)|*.fwu";
                openFileDialog1.FilterIndex = 2;
                openFileDialog1.RestoreDirectory = true;

                if (openFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    //Get the path of specified file
                    if (File.Exists(openFileDialog1.FileName))
                        return openFileDialog1.FileName;
                }
                    // Cancelling the dialog, or choosing a path that no longer exists, returns
                    // null.
                    return null;
                }));
                result.AsyncWaitHandle.WaitOne();
                // EndInvoke returns the delegate's string result, or rethrows an exception raised
                // inside the dialog code, which the catch below turns into null.
                return (string)Program.MainForm.EndInvoke(result);
            }
            catch (Exception ex)
            {
                logger.Error(ex);
                return null;
            }
        }

        private static Logger logger = LogManager.GetCurrentClassLogger();



    }

}
