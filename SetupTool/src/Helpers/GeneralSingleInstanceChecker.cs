using System;
using System.IO.MemoryMappedFiles;
using System.Text;
using System.Threading;
using NLog;


namespace SetupTool.Helpers
{
    /// <summary>
    /// The first copy creates a named memory-mapped file and a named event; later copies open them,
    /// write a message and set the event, which the listener thread logs.
    /// </summary>
    class GeneralSingleInstanceChecker : IDisposable
    {
        bool disposed;
        readonly string instanceId;
        /// <summary>
        /// Other running copies find the shared objects by these names, so they must be identical
        /// in every copy.
        /// </summary>
        readonly string mmfName = "SetupTool_b9428f55-463c-40bb-8d7f-d573a2d76e1f.MMF";
        readonly string eventName = "SetupTool_b9428f55-463c-40bb-8d7f-d573a2d76e1f.event";
        /// <summary>
        /// Block layout: 4-byte length at offset 0, UTF-8 JSON from offset 4, so a payload holds at
        /// most 2044 bytes.
        /// </summary>
        readonly int messageSize = 2048;
        /// <summary>
        /// Manual reset, so once Stop sets it the listener sees it on every later wait.
        /// </summary>
        readonly EventWaitHandle stop = new EventWaitHandle(false, EventResetMode.ManualReset);

        MemoryMappedFile mmf = null;
        EventWaitHandle data = null;
        Thread listen = null;

        readonly NLog.Logger logger = LogManager.GetCurrentClassLogger();

        public GeneralSingleInstanceChecker(string instanceId)
        {
            this.instanceId = instanceId;
        }

        /// <summary>
        /// Start single instance check when application starts up.
        /// </summary>
        /// <param name="continueIfSecondInstance">
        /// first instance uses <c>false</c> and second instance <c>true</c>.
        /// </param>
        /// <returns>
        /// When <c>continueIfSecondInstance</c> is <c>true</c> the method <c>Start</c> always returns <c>true</c>.
        /// When <c>continueIfSecondInstance</c> is <c>false</c> the first instance will receive <c>true</c>. 
        /// However the potential second instance will receive <c>false</c>.
        /// </returns>
        public bool Start(bool continueIfSecondInstance)
        {
            try
            {
                // A second copy gets false back from the kernel-object call but still starts
                // listening when asked to continue.
                if (CreateOrOpenKernelObjects(continueIfSecondInstance) || continueIfSecondInstance)
                {
                    listen = new Thread(() => ListeningThreadFunc());
                    // A background thread does not keep the process alive if Stop is never called.
                    listen.IsBackground = true;
                    listen.Start();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // Any failure, including opening a vanished first copy's objects, lets the app run
                // as if it were the first copy.
                logger.Error("Failed to open memory-mapped file {0} : {1}", mmfName, ex);
                // Continue in spite of exception
                return true;
            }
        }

        /// <summary>
        /// Gracefully stop singleton checker.
        /// First instance should call this on exit.
        /// </summary>
        public void Stop()
        {
            // Stop listening thread and wait while it exits.
            stop.Set();
            // Waits at most 10 s; after a timeout the shared objects are disposed anyway.
            listen?.Join(TimeSpan.FromSeconds(10));

            // Inform potential other instance that this instance is going down
            if (mmf != null && data != null)
            {
                // Written only when shared objects were created or opened.
                WriteMessage(MessageType.Exit);
            }

            mmf?.Dispose();
            data?.Dispose();
            mmf = null;
            data = null;
            listen = null;
        }

        // This function runs until stop is signaled
        void ListeningThreadFunc()
        {
            // WaitAny returns the lowest signalled index, so stop wins when both handles are set.
            WaitHandle[] handles = { stop, data };
            using (var accessor = mmf.CreateViewAccessor(0, messageSize, MemoryMappedFileAccess.Read))
            {
                while (true)
                {
                    int index = WaitHandle.WaitAny(handles);
                    if (index == 0)
                    {
                        // Stop
                        break;
                    }
                    if (index == 1)
                    {
                        try
                        {
                            int count = accessor.ReadInt32(0);
                            // A count of 0 or above 2044 is treated as no valid message and
                            // skipped.
                            if (0 < count && count <= messageSize - 4)
                            {
                                byte[] bytes = new byte[count];
                                accessor.ReadArray(4, bytes, 0, count);
                                InstanceMessage instanceMessage = JsonHelper.FromJson<InstanceMessage>(Encoding.UTF8.GetString(bytes));
                                if (instanceMessage.InstanceId != instanceId) // only message from the other instance
                                {
                                    logger.Info("Other SetupTool instance {0}s: {1}", instanceMessage.MessageType.ToString(), instanceMessage.InstanceId);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Failed to read other SetupTool instance message");                            
                        }
                        // The event is manual-reset and shared by every listener, so it must be
                        // reset or WaitAny returns at once forever; the pause keeps it set long
                        // enough for other listeners to wake.
                        Thread.Sleep(1000);
                        data.Reset();
                    }
                }
            }
        }

        /// <summary>
        /// Create (first instance) or opens (second instance) kernel objects.
        /// For first instance, it always return <c>true</c>.
        /// For second instance, it returns <c>false</c>.
        /// </summary>
        /// <param name="continueIfSecondInstance"></param>
        /// <returns></returns>
        bool CreateOrOpenKernelObjects(bool continueIfSecondInstance)
        {
            // Try creating first instance kernel objects.
            try
            {
                // Note that CreateNew can create just one instance of memory-mapped file with name eventName in a session.
                // We assume here that 99% of users do not use user switch while using this application.
                // We also assume that users will receive another error when application fails to open the com port,
                // if user switch is in place.
                mmf = MemoryMappedFile.CreateNew(mmfName, messageSize);
                data = new EventWaitHandle(false, EventResetMode.ManualReset, eventName);
                return true;
            }
            catch
            {
                // One cannot check the exception message easily.
                // The status System.IO.IOException in specified session was normal,
                // but 99 % of our users do not use fast user switch, so this exception is considered to be error.
            }

            // If possible, try connecting to the first instance kernel objects.
            if (continueIfSecondInstance)
            {
                // Throws if the first copy exited meanwhile; Start catches that and continues.
                mmf = MemoryMappedFile.OpenExisting(mmfName);
                data = EventWaitHandle.OpenExisting(eventName);

                // Send start event to the first instance.
                WriteMessage(MessageType.Start);
            }
            // Reached only by a second copy; Start decides from continueIfSecondInstance whether
            // to go on.
            logger.Info("Running SetupTool instance detected");
            return false;
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the stop handle is disposed last because Stop still
            // signals it.
            if (!disposed)
            {
                Stop();
                disposed = true;
                stop.Dispose();
            }
        }

        void WriteMessage(MessageType type)
        {
            // Each write starts at offset 0, so only the latest message is kept.
            using (var accessor = mmf.CreateViewAccessor(0, messageSize, MemoryMappedFileAccess.Write))
            {
                string jsonString = JsonHelper.ToJson(new InstanceMessage()
                {
                    InstanceId = instanceId,
                    MessageType = type
                });
                byte[] bytes = Encoding.UTF8.GetBytes(jsonString);
                // The length prefix is written before the bytes and never exceeds 2044.
                int count = Math.Min(bytes.Length, messageSize - 4);
                accessor.Write(0, count);
                accessor.WriteArray(4, bytes, 0, count);
            }
            // The event is set only after the view is disposed, so a reader sees the complete
            // write.
            data.Set();
        }
    }
}
