/*
 * Base for softphone integrations. Enable starts a background worker that keeps calling the
 * subclass's ConnectToSoftphone, and Disable stops that worker, both under one lock so they don't
 * interleave. Subclasses report through RaiseConnectedEvent, RaiseDisconnectedEvent,
 * UpdateMultiCallDeviceState and BeforeTransferCallStates, which set Connected and raise events
 * for a list owner. ActiveDeviceId is the device whose call state this softphone feeds.
 * ShutDownMode suppresses disconnect notifications and the device-state reset.
 */
using DeviceDataProvider;
using NLog;
using SetupTool.CallControl;
using System;
using System.Collections.Generic;
using System.Threading;

namespace SetupTool.Softphones
{
    public abstract class SoftphoneBase
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private readonly object SyncLock = new object();
        private Thread workerThread;

        #region Abstract Methods
        public abstract string Name { get; }
        public abstract USBInterfaceType USBInterfaceType { get; }
        protected abstract void ConnectToSoftphone();
        #endregion

        #region Properties
        public virtual string DisplayName => Name;
        public virtual DeviceID ActiveDeviceId { get; set; } = new DeviceID();   //device activated from SoftphonesList.SyncActiveDevice()  
        public bool Enabled { get; set; }
        /// <summary>
        /// Set by the Raise methods below; subclasses can compare it before raising, so events fire
        /// only on changes.
        /// </summary>
        public bool Connected { get; set; }
        public bool ShutDownMode { get; set; }
        public virtual bool DoNotConnect => false;
        #endregion

        #region Public Methods
        public virtual void Disable(bool shutDownMode = false)
        {
            try
            {
                lock (SyncLock)
                {
                    // Either condition counts as disabled, so a repeated Disable, or one before
                    // any Enable, only logs a warning.
                    if (!Enabled || workerThread == null)
                    {
                        logger.Warn("Instance for softphone \"{0}\" is already disabled!", Name);
                        return;
                    }

                    Enabled = false;
                    ShutDownMode = shutDownMode;

                    // Runs before the join while the worker may still be polling, so a subclass
                    // can report its disconnect first.
                    BeforeStayingConnectedStopped();

                    // Waits at most two seconds for the current poll; a worker still running is
                    // abandoned and stops on its own.
                    if (!workerThread.Join(2000))
                    {
                        logger.Warn("Worker thread for \"{0}\" softphone was not stopped!", Name);
                    }

                    workerThread = null;

                    // A null call state asks the owner to reset the active device to default;
                    // UpdateMultiCallDeviceState skips it when no device is set.
                    if (!shutDownMode)
                    {
                        UpdateMultiCallDeviceState(ActiveDeviceId, null);
                    }

                    ActiveDeviceId = new DeviceID();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        public virtual void Enable()
        {
            try
            {
                lock (SyncLock)
                {
                    // Prevents a second worker from starting for the same instance.
                    if (Enabled || workerThread != null)
                    {
                        logger.Warn("Another instance for softphone \"{0}\" is already running!", Name);
                        return;
                    }

                    Enabled = true;

                    workerThread = new Thread(StayConnected);
                    // Background, so a worker still polling does not keep the process alive on
                    // exit.
                    workerThread.IsBackground = true;
                    workerThread.Start();
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }
        #endregion

        private void StayConnected()
        {
            // Each ConnectToSoftphone call is one poll; the subclass is expected to pace itself,
            // otherwise this loop spins. A worker that a Disable gave up on stops, even when an
            // Enable has started another one meanwhile.
            while (Enabled && !DoNotConnect && workerThread == Thread.CurrentThread)
            {
                ConnectToSoftphone();
            }
        }

        public event Action<SoftphoneBase> OnConnected;
        public event Action<SoftphoneBase> OnDisconnected;
        public event Action<SoftphoneBase, DeviceID, SoftphoneCallState> OnSoftphoneCallStateChanged;    //callState=null means reset state to default
        /// <summary>
        /// Raised before a softphone moves calls to another device, with the id of the device they
        /// go to.
        /// </summary>
        public event Action<SoftphoneBase, List<SoftphoneCallState>, DeviceID> OnBeforeTransferCallStates;

        protected void RaiseConnectedEvent()
        {
            // Connected is set before the handlers run, so they already see the new state.
            Connected = true;
            OnConnected?.Invoke(this);
            logger.Debug("Softphone connected ({0})", Name);
        }

        protected void RaiseDisconnectedEvent()
        {
            Connected = false;
            // During shutdown only the flag changes; owners get no disconnect notification.
            if( ! ShutDownMode)
              OnDisconnected?.Invoke(this);
            logger.Debug("Softphone disconnected ({0})", Name);
        }

        protected void UpdateMultiCallDeviceState(DeviceID deviceId, SoftphoneCallState callState)
        {
            // A DeviceID without a value means no active device, so nothing is reported.
            if (deviceId.HasValue)
            {
                OnSoftphoneCallStateChanged?.Invoke(this, deviceId, callState);
            }
        }

        protected void BeforeTransferCallStates(List<SoftphoneCallState> callStates, DeviceID transferToDeviceId)
        {
            OnBeforeTransferCallStates?.Invoke(this, callStates, transferToDeviceId);
        }

        protected virtual void BeforeStayingConnectedStopped()
        {
        }

        public virtual void SyncActiveDevice(bool withDelay)
        {
        }

        public virtual void SendEventToSoftphone(SoftphoneEventType eventType, string uid)
        {
        }
    }
}
