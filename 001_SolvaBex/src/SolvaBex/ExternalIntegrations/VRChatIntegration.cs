/*
 * Watches VRChat on Windows from two background threads. The integration thread polls every 2.5 s
 * for a process named VRChat and rereads the tracked VRChat registry settings. It also picks the
 * newest output_log_*.txt in the VRChat log folder as the goal file. The reader thread follows
 * that file from its end and reopens it when the goal changes; lines marking an IK calibration
 * start or finish are passed to the tracking coordinator. The threads share plain fields such as
 * vrChatIsRunning, goalOpenLogFileName and logFileErrorState, and writing a setting marks a game
 * restart as pending.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using CyviTor;
using Microsoft.Win32;

namespace SolvaBex.ExternalIntegrations
{
    public class VRChatIntegration
    {
        /// <summary>
        /// Shell call that returns a known folder's path in memory that the caller must free with
        /// CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHGetKnownFolderPath([In] ref Guid rfid, uint dwFlags, IntPtr hToken, out IntPtr ppszPath);

        /// <summary>
        /// Identifier that LocalAppDataLowPath passes to SHGetKnownFolderPath.
        /// </summary>
        private static Guid LocalAppDataLowId = new Guid("A520A1A4-1780-4FF6-BD18-167343C5AF16");

        /// <summary>
        /// On Windows, returns the path and throws for a failing HRESULT; elsewhere it returns an
        /// empty string. The finally frees the shell-allocated buffer after it has been copied into
        /// a managed string.
        /// </summary>
        public static string LocalAppDataLowPath()
        {
            if (OperatingSystem.IsWindows())
            {
                int hr = SHGetKnownFolderPath(ref LocalAppDataLowId, 0, IntPtr.Zero, out nint ppszPath);
                if (hr != 0)
                    Marshal.ThrowExceptionForHR(hr);
                try
                {
                    return Marshal.PtrToStringUni(ppszPath)!;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(ppszPath);
                }
            }
            return "";
        }

        private Thread? vrChatIntegrationThread;
        private Thread? vrChatLogFileReaderThread;

        /// <summary>
        /// -1 while no VRChat process is known.
        /// </summary>
        private int vrChatProcessId = -1;

        private bool vrChatIsRunning = false;

        private string wrongSettingsList = "";

        private bool wrongSettingsListDirty = true;

        /// <summary>
        /// Set when SetSetting writes the registry; cleared when the worker sees a VRChat process
        /// with a new PID, that is, a restart after the write.
        /// </summary>
        private bool restartPending = false;

        /// <summary>
        /// Set when the log folder or log files are missing, the scan throws, or the goal file
        /// cannot be opened; while set, the reader keeps no file open.
        /// UpdateOpenLogFileIfNeccessary clears it on its next successful scan or while VRChat is
        /// not running, so a failed open is retried.
        /// </summary>
        public bool logFileErrorState = false;

        /// <summary>
        /// Full path of the newest log file, chosen by UpdateOpenLogFileIfNeccessary and followed
        /// by the reader thread; empty until one is found.
        /// </summary>
        public string goalOpenLogFileName = "";

        /// <summary>
        /// Built once, from LocalAppDataLowPath, when the object is created.
        /// </summary>
        private string? vrChatLogFolderPath = LocalAppDataLowPath() + "\\VRChat\\VRChat\\";

        StreamReader? currentLogFileReader;

        /// <summary>
        /// Tracked registry values keyed by their value name, each with a desired value of 1; the
        /// description is what GetIncorrectSettingsList shows.
        /// </summary>
        Dictionary<string, VRChatSettingEntry<int>> intSettings = new Dictionary<string, VRChatSettingEntry<int>>()
        {
            {
                "VRC_IK_DEBUG_LOGGING_h1722378125", new VRChatSettingEntry<int>("VRC_IK_DEBUG_LOGGING_h1722378125", 1, "IK Debug Logging")
            },
            {
                "LOGGING_ENABLED_h120798204", new VRChatSettingEntry<int>("LOGGING_ENABLED_h120798204", 1, "Logging")
            }
        };

        /// <summary>
        /// Starts nothing off Windows. Both threads are background threads and run until the
        /// process ends.
        /// </summary>
        public void Initialize()
        {
            if (!OperatingSystem.IsWindows())
            {
                MasterLogger.Info("VRChat Integration is only supported on Windows. VRChat Integration will not be started.");
                return;
            }

            vrChatIntegrationThread = new Thread(WorkerFunction);
            vrChatIntegrationThread.IsBackground = true;
            vrChatIntegrationThread.Name = "VRChat Integration Thread";
            vrChatIntegrationThread.Start();

            vrChatLogFileReaderThread = new Thread(LogReaderWorkerFunction);
            vrChatLogFileReaderThread.IsBackground = true;
            vrChatLogFileReaderThread.Name = "VRChat Log File Reader Thread";
            vrChatLogFileReaderThread.Start();
            MasterLogger.Info("VRChat Integration Thread started. Log folder: " + vrChatLogFolderPath);
        }

        /// <summary>
        /// Loops forever, with a 2500 ms pause in finally, so a caught exception is logged and the
        /// next pass still comes. Only the first process named VRChat is tracked, and a different
        /// PID counts as a restart. The settings list is marked dirty on any setting change and on
        /// the first pass, so GetIncorrectSettingsList rebuilds from fresh reads.
        /// </summary>
        private void WorkerFunction()
        {
            int numLoopIterations = 0;
            while (true)
            {
                try
                {
                    Process[] processes = Process.GetProcessesByName("VRChat");
                    if (processes.Length > 0)
                    {
                         if (!vrChatIsRunning || vrChatProcessId != processes[0].Id)
                         {
                             restartPending = false;
                             vrChatProcessId = processes[0].Id;
                             vrChatIsRunning = true;
                             MasterLogger.Info($"VRChat started with PID {vrChatProcessId}.");
                         }
                    }
                    else
                    {
                        if (vrChatIsRunning)
                        {
                            vrChatIsRunning = false;
                            MasterLogger.Info("VRChat has exited.");
                            vrChatProcessId = -1;
                        }
                    }

                    if (UpdateVRChatSettings() || numLoopIterations == 0)
                    {
                        wrongSettingsListDirty = true;
                    }

                    UpdateOpenLogFileIfNeccessary();
                }
                catch (Exception ex)
                {
                    MasterLogger.Error("Error in VRChat Integration thread worker function: " + ex.Message);
                }
                finally
                {
                    Thread.Sleep(2500);
                    numLoopIterations++;
                }
            }
        }

        /// <summary>
        /// Runs every 200 ms. It keeps a reader while no error is set, a goal file exists, VRChat
        /// is running and the open file is the goal; any other case goes to the else branch, which
        /// closes the reader. When the goal changes, one pass closes the old file and the next
        /// opens the new one.
        /// </summary>
        private void LogReaderWorkerFunction()
        {
            string currentOpenFile = "";
            while (true)
            {
                try
                {
                    if (!logFileErrorState && !string.IsNullOrEmpty(goalOpenLogFileName) && vrChatIsRunning &&
                        (currentLogFileReader == null || currentOpenFile == goalOpenLogFileName))
                    {
                        if (currentLogFileReader == null ||
                            currentLogFileReader.BaseStream == null ||
                            !currentLogFileReader.BaseStream.CanRead)
                        {
                            try
                            {
                                // FileShare ReadWrite and Delete let VRChat keep writing to or
                                // deleting the log while it is open here.
                                currentLogFileReader = new StreamReader(new FileStream(goalOpenLogFileName,
                                    FileMode.Open,
                                    FileAccess.Read,
                                    FileShare.ReadWrite | FileShare.Delete));
                                // Starts at the end so only lines written after opening are
                                // handled; DiscardBufferedData drops anything the reader buffered
                                // from the old position.
                                currentLogFileReader.BaseStream.Seek(0, SeekOrigin.End);
                                currentLogFileReader.DiscardBufferedData();
                                currentOpenFile = goalOpenLogFileName;
                                MasterLogger.Info("Opened VRChat log file: " + goalOpenLogFileName);
                            }
                            catch (Exception ex)
                            {
                                MasterLogger.Error("Error opening VRChat log file: " + ex.Message);
                                // The continue skips the rest of the pass; the finally still adds
                                // its 200 ms.
                                logFileErrorState = true;
                                Thread.Sleep(2000);
                                continue;
                            }
                        }

                        if (currentLogFileReader.BaseStream.CanRead)
                        {
                            string? line;
                            // ReadLine returns null at the current end of the file; the reader
                            // stays open, and the next pass picks up lines appended since.
                            while ((line = currentLogFileReader.ReadLine()) != null)
                            {
                                // Both markers are matched by substring; the null-conditional
                                // calls do nothing while the handler or coordinator is not set.
                                if (line.Contains("[IK Debug Log] Preparing for calibration..."))
                                {
                                    MasterLogger.Info("Detected VRChat IK Calibration start.");
                                    StaticData.gameEnvironmentHandler?.trackingCoordinator?.VRCalibrationStarted();
                                } else if (line.Contains("[IK Debug Log] Restore tracking..."))
                                {
                                    MasterLogger.Info("Detected VRChat IK Calibration complete.");
                                    StaticData.gameEnvironmentHandler?.trackingCoordinator?.DoStandingMiniVRCalibration();
                                }
                            }
                        }
                    }
                    else
                    {
                        if (currentLogFileReader != null)
                        {
                            currentLogFileReader.Close();
                            currentLogFileReader = null;
                            MasterLogger.Info("Closed VRChat log file reader.");
                        }

                        Thread.Sleep(2000);
                    }
                }
                catch (Exception ex)
                {
                    // On any failure the reader is closed and set to null, so the next pass
                    // reopens the goal file from its end.
                    MasterLogger.Error("Error in VRChat Log File Reader thread: " + ex.Message);
                    if (currentLogFileReader != null)
                    {
                        currentLogFileReader.Close();
                        currentLogFileReader = null;
                    }
                }
                finally
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// Chooses the output_log_*.txt with the latest LastWriteTime as the goal. The error flag
        /// is cleared while VRChat is not running, so the reader starts fresh on the next launch.
        /// It is set when the folder or every log file is missing, or when the scan throws.
        /// </summary>
        private void UpdateOpenLogFileIfNeccessary()
        {
            try
            {
                if (!vrChatIsRunning)
                {
                    logFileErrorState = false;
                    return;
                }

                if (!Directory.Exists(vrChatLogFolderPath))
                {
                    logFileErrorState = true;
                    return;
                }

                string[] files = Directory.GetFiles(vrChatLogFolderPath, "output_log_*.txt");

                if (files.Length == 0)
                {
                    logFileErrorState = true;
                    return;
                }

                FileInfo? newestFile = files.Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).First();
                if (newestFile != null && newestFile.FullName != goalOpenLogFileName)
                {
                    MasterLogger.Info("Changing current goal VRChat log file to: " + newestFile.FullName);
                    goalOpenLogFileName = newestFile.FullName;
                }
                logFileErrorState = false;
            }
            catch (Exception ex)
            {
                logFileErrorState = true;
                MasterLogger.Error("Error checking VRChat log file: " + ex.Message);
            }
        }

        /// <summary>
        /// Rereads every tracked setting and returns true if any changed; the |= goes on after the
        /// first change, so every entry is refreshed on each pass.
        /// </summary>
        private bool UpdateVRChatSettings()
        {
            bool hadChanges = false;
            foreach (var settingKey in intSettings.Keys)
            {
                bool didChange = UpdateSetting(intSettings[settingKey]);
                hadChanges |= didChange;
            }
            return hadChanges;
        }

        /// <summary>
        /// Writes the desired value for each setting whose current value differs. SetSetting throws
        /// on failure, which leaves the remaining settings unwritten and passes the exception to
        /// the caller.
        /// </summary>
        public void ChangeSettingsToDesiredValues()
        {
            foreach (var setting in intSettings.Values)
            {
                if (!setting.hasCorrectValue)
                {
                    SetSetting(setting);
                    wrongSettingsListDirty = true;
                }
            }
        }

        /// <summary>
        /// Reads one value from HKCU\Software\VRChat\VRChat without write access. A missing key or
        /// value, or a value of another type, sets problemGettingValue and initialized, returns
        /// false and keeps currentValue as it was. Registry DWORDs come back as int, so int entries
        /// pass the type check. Returns true on the first good read and whenever the value differs
        /// from the last one, for example 0 then 1.
        /// </summary>
        private bool UpdateSetting<T>(VRChatSettingEntry<T> settingEntry)
        {
            using (RegistryKey? vrChatKey = Registry.CurrentUser.OpenSubKey(@"Software\VRChat\VRChat", false))
            {
                if (vrChatKey == null)
                {
                    settingEntry.problemGettingValue = true;
                    settingEntry.initialized = true;
                    return false;
                }
                object? raw_value = vrChatKey.GetValue(settingEntry.keyName);
                if (raw_value == null)
                {
                    settingEntry.problemGettingValue = true;
                    settingEntry.initialized = true;
                    return false;
                }
                if (raw_value is T)
                {
                    var current_value_property = (T)raw_value;
                    bool valueChanged = false;

                    if (!settingEntry.initialized)
                    {
                        MasterLogger.Info($"VRChat setting {settingEntry.keyName} initialized to {current_value_property}.");
                        valueChanged = true;
                    }
                    else if (!EqualityComparer<T>.Default.Equals(settingEntry.currentValue, current_value_property))
                    {
                        MasterLogger.Info($"VRChat setting {settingEntry.keyName} changed to {current_value_property}.");
                        valueChanged = true;
                    }

                    settingEntry.currentValue = current_value_property;

                    settingEntry.problemGettingValue = false;
                    settingEntry.initialized = true;

                    return valueChanged;
                }
                else
                {
                    settingEntry.problemGettingValue = true;
                    settingEntry.initialized = true;
                }

                return false;
            }
        }

        /// <summary>
        /// Writes desiredValue as a DWORD and records it as current without rereading, so
        /// hasCorrectValue turns true at once. The change counts as pending until VRChat restarts.
        /// </summary>
        private void SetSetting<T>(VRChatSettingEntry<T> settingEntry)
        {
            using RegistryKey? vrChatKey = Registry.CurrentUser.OpenSubKey(@"Software\VRChat\VRChat", true);
            if (vrChatKey == null)
                throw new System.Exception("Could not open VRChat registry key for writing.");

            try
            {
                vrChatKey.SetValue(settingEntry.keyName, settingEntry.desiredValue, RegistryValueKind.DWord);
                settingEntry.currentValue = settingEntry.desiredValue;
                settingEntry.problemGettingValue = false;
                settingEntry.initialized = true;
                restartPending = true;
            }
            catch (System.Exception ex)
            {
                throw new System.Exception("Could not set VRChat setting " + settingEntry.keyName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// True once every entry has been read at least once, whether the read succeeded or not.
        /// </summary>
        public bool AreSettingsInitialized()
        {
            return intSettings.Values.All(s => s.initialized);
        }

        public bool AreSettingsCorrect()
        {
            return intSettings.Values.All(s => s.hasCorrectValue);
        }

        /// <summary>
        /// Returns the cached list while it is not dirty. Otherwise it joins the descriptions of
        /// wrong settings with ", ": "IK Debug Logging, Logging" when both are wrong, or an empty
        /// string when all are correct.
        /// </summary>
        public string GetIncorrectSettingsList()
        {
            if (!wrongSettingsListDirty)
            {
                return wrongSettingsList;
            }
            // Cleared before the list is read, so a mark made while it is built is kept.
            wrongSettingsListDirty = false;

            StringBuilder incorrectSettings = new StringBuilder();
            foreach (var setting in intSettings.Values)
            {
                if (!setting.hasCorrectValue)
                {
                    if (incorrectSettings.Length > 0)
                        incorrectSettings.Append(", ");
                    incorrectSettings.Append(setting.description);
                }
            }
            wrongSettingsList = incorrectSettings.ToString();
            return wrongSettingsList;
        }

        // If VRChat needs to be restarted to apply changes.
        public bool IsRestartPending()
        {
            return restartPending;
        }

        public bool IsGameRunning()
        {
            return vrChatIsRunning;
        }

        /// <summary>
        /// State of one registry setting. currentValue holds default(T) until a good read or a
        /// write, so an unread int entry whose desired value is 1 counts as wrong.
        /// </summary>
        private class VRChatSettingEntry<T>
        {
            public string keyName;
            public T currentValue;
            public T desiredValue;
            public bool problemGettingValue;
            public bool initialized;
            public bool hasCorrectValue
            {
                get => EqualityComparer<T>.Default.Equals(currentValue, desiredValue);
            }
            public string description = "";

            public VRChatSettingEntry(string keyName, T desiredValue, string description)
            {
                this.initialized = false;
                this.desiredValue = desiredValue;
                this.keyName = keyName;
                this.description = description;
            }
        }
    }
}
