/*
 * Keeps one running instance for each product and user through a named pipe. A second launch
 * connects to the pipe, sends its command line and returns without running the app. The first
 * instance listens on a background thread, brings itself back through appRestoreLogic and applies
 * the received arguments: -trace changes NLog levels, -marker writes a separator, -archive rolls
 * log files. Messages on the pipe are framed by StreamString as a two-byte big-endian byte count
 * followed by UTF-16 text.
 */
namespace SetupTool
{
    using System;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;
    using NLog;

    public static class SingleInstanceApplication
    {
        /// <summary>
        /// The user name is part of the pipe name, so each user account keeps its own instance.
        /// </summary>
        private static string PipeName = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyProductAttribute>()
            .Product + "-" + Environment.UserName;

        private static Logger logger = LogManager.GetCurrentClassLogger();
        private static Logger callControlLogger = LogManager.GetLogger("callControl");
        private static Thread listenThread;
        private static bool running = false;
        private const bool ContinueIfSecondInstance = true;
        private static readonly GeneralSingleInstanceChecker checker = new GeneralSingleInstanceChecker(PipeName);

        public static void Run(string[] args, Action appInitLogic, Action appRestoreLogic)
        {
            // Arguments are joined with a space after each one, so splitting on the other side
            // gives one trailing empty entry, which HandleArguments ignores.
            string line = "";
            foreach (string a in args)
                line += a + " ";

            // True means another instance accepted the connection and has the arguments, so this
            // process neither starts the checker nor runs appInitLogic.
            bool restoreContinue = TryToActivateExistingInstance(line);
            if (!restoreContinue)
            {
                if (checker.Start(ContinueIfSecondInstance))
                {
                    // running must be true before the listener starts, or its loop would end at
                    // once.
                    running = true;
                    ListenForActivationRequests(appRestoreLogic);
                    // appInitLogic runs on the calling thread after the listener has started.
                    appInitLogic.Invoke();
                }
            }
        }

        public static void Exit(Action beforeExitAction)
        {
            checker.Dispose();
            running = false;
            // With running now false, this empty connection wakes the listener blocked in
            // WaitForConnection; it skips the request and its loop ends.
            TryToActivateExistingInstance("");
            callControlLogger.Info("Closing the application");
            try
            {
                beforeExitAction();
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            Application.Exit();
        }

        private static void ListenForActivationRequests(Action appRestoreLogic)
        {
            // A background thread, so a listener still blocked does not keep the process alive.
            listenThread = new Thread(delegate()
            {
                StartListeningForActivationRequests(appRestoreLogic);
            });
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        private static void ChangeTraceLevel(LogLevel logLvl)
        {
            try
            {
                // Rules whose first target is named in the comma-separated ExcludedNLogTargets
                // setting keep their levels.
                var excludedTargets = Properties.Settings.Default.ExcludedNLogTargets.Split(',');

                foreach (var loggingRule in LogManager.Configuration.LoggingRules)
                {
                    bool isAllowed = true;
                    foreach (string target in excludedTargets)
                    {
                        if (target.Equals(loggingRule.Targets[0].Name))
                            isAllowed = false;
                    }

                    if (isAllowed)
                    {
                        // Trace turns on Trace and Debug, Debug turns on only Debug, and any other
                        // level turns both off; other levels in a rule are left unchanged.
                        if (logLvl == LogLevel.Trace)
                        {
                            loggingRule.EnableLoggingForLevel(LogLevel.Trace);
                            loggingRule.EnableLoggingForLevel(LogLevel.Debug);
                        }
                        else if (logLvl == LogLevel.Debug)
                        {
                            loggingRule.DisableLoggingForLevel(LogLevel.Trace);
                            loggingRule.EnableLoggingForLevel(LogLevel.Debug);
                        }
                        else
                        {
                            loggingRule.DisableLoggingForLevel(LogLevel.Trace);
                            loggingRule.DisableLoggingForLevel(LogLevel.Debug);
                        }
                    }
                }

                logger.Info("Setting trace level to {0}", logLvl.ToString());

                // Loggers that already exist only see the changed rules after they are
                // reconfigured.
                LogManager.ReconfigExistingLoggers();
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        private static void HandleMarkerArgument()
        {
            logger.Info("");
            logger.Info("-------------------------------- Trace Marker -------------------------------- ");
            logger.Info("");
        }

        private static void HandleTraceArgument(string arg)
        {
            LogLevel logLevel = LogLevel.Info;
            // Case-insensitive: "T" and "t" both mean Trace, "d" means Debug, and anything else
            // falls back to Info, which turns Trace and Debug off.
            switch (arg.ToLower())
            {
                case "t":
                    logLevel = LogLevel.Trace;
                    break;
                case "d":
                    logLevel = LogLevel.Debug;
                    break;
            }

            ChangeTraceLevel(logLevel);
        }

        private static void HandleArchiveArgument()
        {
            callControlLogger.Info("----> Manual request for archive: This file will be archived");
            var conf = LogManager.Configuration;

            // Only file targets named in the AllowArchiveOnStartupNLogFileTargets setting get the
            // archive flag.
            var lst = LogManager.Configuration.AllTargets.ToList();
            var array = Properties.Settings.Default.AllowArchiveOnStartupNLogFileTargets.Split(',');
            foreach (var target in lst)
            {
                if (array.Contains(target.Name))
                {
                    var fileTarget = target as NLog.Targets.FileTarget;
                    if (fileTarget != null)
                    {
                        fileTarget.ArchiveOldFileOnStartup = true;
                    }
                }
            }

            // Assigning the same configuration back applies it again, so the changed file targets
            // pick up the flag.
            LogManager.Configuration = conf;
            LogManager.ReconfigExistingLoggers();
            callControlLogger.Info("----> Manual request for archive: New log file created");
        }

        private static void HandleArguments(string[] args)
        {
            // Every received request also sends NLog's internal log, at Debug level, to
            // nlog.debug.log.
            NLog.Common.InternalLogger.LogFile = "nlog.debug.log";
            NLog.Common.InternalLogger.LogLevel = NLog.LogLevel.Debug;

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-trace":
                        // Example: "-trace d -marker" sets Debug and then writes a marker; a
                        // -trace with nothing after it is ignored.
                        if (i + 1 < args.Length)
                            HandleTraceArgument(args[i + 1]);
                        break;
                    case "-marker":
                        HandleMarkerArgument();
                        break;
                    case "-archive":
                        HandleArchiveArgument();
                        break;
                }
            }
        }

        private static void StartListeningForActivationRequests(Action appRestoreLogic)
        {
            while (running)
            {
                // A new server stream is made for each connection, so requests are handled one at
                // a time.
                using (var pipeServer = new NamedPipeServerStream(PipeName))
                {
                    pipeServer.WaitForConnection();
                    if (running)
                    {
                        // The app is restored before the message is read, so even an empty message
                        // brings the window back.
                        appRestoreLogic();
                        var ss = new StreamString(pipeServer);
                        string line = ss.ReadString();
                        logger.Info("Read arguments {0}", line);
                        var cmdArgs = line.Split(' ');
                        if (cmdArgs.Length > 0)
                        {
                            HandleArguments(cmdArgs);
                        }
                    }
                }
            }
        }

        private static bool TryToActivateExistingInstance(string argStr)
        {
            using (var pipeClient = new NamedPipeClientStream(".", PipeName))
            {
                try
                {
                    // A timeout of 0 fails at once unless a server is already waiting; every
                    // failure is caught and taken to mean there is no other instance.
                    pipeClient.Connect(0);
                    // An empty string sends nothing, which is how Exit only wakes the listener.
                    if (argStr != "")
                    {
                        var ss = new StreamString(pipeClient);
                        ss.WriteString(argStr);
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// Reads and writes single strings on a stream, each one UTF-16 encoded with a two-byte
    /// big-endian length prefix.
    /// </summary>
    public class StreamString
    {
        private Stream ioStream;
        private UnicodeEncoding streamEncoding;

        public StreamString(Stream ioStream)
        {
            this.ioStream = ioStream;
            streamEncoding = new UnicodeEncoding();
        }

        public string ReadString()
        {
            int len = 0;

            // Example: bytes 0x00 0x14 give a length of 20, so 20 bytes, or 10 UTF-16 characters,
            // are read next.
            len = ioStream.ReadByte() * 256;
            len += ioStream.ReadByte();
            if (len > 0)
            {
                var inBuffer = new byte[len];
                int res = ioStream.Read(inBuffer, 0, len);
                // A single Read that returns fewer bytes than the prefix promised gives an empty
                // string, not partial text.
                if (res != len)
                    return string.Empty;
                return streamEncoding.GetString(inBuffer);
            }

            return string.Empty;
        }

        public int WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            int len = outBuffer.Length;
            // The prefix can hold at most 65535, so only that many bytes of a longer string are
            // written; the return value still counts the full encoded length plus the 2 prefix
            // bytes.
            if (len > UInt16.MaxValue)
            {
                len = UInt16.MaxValue;
            }
            ioStream.WriteByte((byte) (len / 256));
            ioStream.WriteByte((byte) (len & 255));
            ioStream.Write(outBuffer, 0, len);
            ioStream.Flush();

            return outBuffer.Length + 2;
        }
    }

    /// <summary>
    /// Sends the whole text of a file as one length-prefixed message when Start is called.
    /// </summary>
    public class ReadFileToStream
    {
        string fn;
        StreamString ss;

        public ReadFileToStream(StreamString str, string filename)
        {
            fn = filename;
            ss = str;
        }

        public void Start()
        {
            string contents = System.IO.File.ReadAllText(fn);
            ss.WriteString(contents);
        }
    }
}
