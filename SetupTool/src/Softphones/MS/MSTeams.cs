/*
 * Polls for a running Teams process under either of two process names and turns its appearance or
 * disappearance into connect and disconnect events on the base class. Each ConnectToSoftphone call
 * is one poll of the base worker loop. The call then waits five seconds unless the softphone is
 * shutting down.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace SetupTool.Softphones.MS
{
    internal class MSTeams : SoftphoneBase
    {
        private const string OLD_PROCESS_NAME = "Teams";
        private const string PROCESS_NAME = "ms-teams";

        public const string SoftphoneName = "Microsoft Teams";
        public override string Name => SoftphoneName;

        public override USBInterfaceType USBInterfaceType => USBInterfaceType.HIDAPI;

        protected override void ConnectToSoftphone()
        {
            try
            {
                Process[] process = new List<string>() { PROCESS_NAME, OLD_PROCESS_NAME }.SelectMany(Process.GetProcessesByName).ToArray();
                // Only their count is used, so their handles are released at once.
                foreach (var p in process)
                    p.Dispose();

                // Events fire only when the state changes, so repeated polls that find the same
                // situation raise nothing.
                if (process.Length > 0 && ! Connected)
                    RaiseConnectedEvent();
                else if (process.Length == 0 && Connected)
                    RaiseDisconnectedEvent();
            }
            catch
            {
                // A failed process lookup counts as the process being gone.
                if (Connected)
                    RaiseDisconnectedEvent();
            }
            finally
            {
                if( ! ShutDownMode)
                    System.Threading.Thread.Sleep(5000);
            }
        }

        protected override void BeforeStayingConnectedStopped()
        {
            // Reports the disconnect before the worker is joined; with ShutDownMode set, only
            // Connected changes and no handler runs.
            RaiseDisconnectedEvent();
        }
    }
}
