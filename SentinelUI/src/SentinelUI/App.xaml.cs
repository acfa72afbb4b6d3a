/*
 * Runs the tray UI process's application lifecycle. The static constructor picks a UI language
 * from the registry or the current UI culture, and Application_Startup merges that language's
 * resources. Startup then takes a named mutex so only one instance runs, and wires an inbound
 * named pipe client that only starts once Core raises AfterInitialization. It also starts a thread
 * that shuts the app down when a global quit event is signalled. Each pipe message is parsed by
 * its id and forwarded synchronously to the main window's dispatcher; tray state messages also
 * update currentState, which raises AgentStateChanged. Exit closes the window and releases the
 * mutex.
 */
using System;
using System.Data;
using System.Windows;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;
using H.NotifyIcon;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;

namespace SentinelUI
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// The Global\ prefix puts the event in the kernel's global namespace, so it is visible
        /// across sessions; this code only opens it by name and never creates it, so the watcher
        /// thread keeps polling until another process does.
        /// </summary>
        private const string QUIT_EVENT_NAME = @"Global\SentinelUIClose";
        /// <summary>
        /// Shared static client, created in Application_Startup; its handlers reach the main window
        /// only through Core.CurrentWindow.
        /// </summary>
        private static Common.AsyncPipes.NamedPipeStreamClient communicatorPipeClient = null;

        /// <summary>
        /// State change delegate definition
        /// </summary>
        /// <param name="oldState">The previous sentinel monitor state</param>
        /// <param name="newState">The new sentinel monitor state</param>
        public delegate void AgentStateChangedDelegate(TrayState oldState, TrayState newState);

        /// <summary>
        /// Starts at Initial; the setter raises AgentStateChanged on every assignment, even when
        /// the new value equals the old one.
        /// </summary>
        private TrayState _currentState = TrayState.Initial;
        public TrayState currentState
        {
            get { return _currentState; }
            set
            {
                // The old value is captured before overwriting so handlers receive both states.
                TrayState oldState = _currentState;
                _currentState = value;
                RaiseStateChanged(oldState, value);
            }
        }

        Mutex mutex;
        EventWaitHandle quitEvent;
        public static Version ver = Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Guards only add and remove; RaiseStateChanged reads the delegate field without taking
        /// this lock.
        /// </summary>
        private readonly Object AgentStateChanged_Lock = new Object();
        private AgentStateChangedDelegate AgentStateChanged_Handlers;

        public event AgentStateChangedDelegate AgentStateChanged
        {
            // Delegate combine builds a new delegate instance, so the lock keeps two concurrent
            // subscriptions from overwriting each other.
            add { lock (AgentStateChanged_Lock) { AgentStateChanged_Handlers += value; } }
            remove { lock (AgentStateChanged_Lock) { AgentStateChanged_Handlers -= value; } }
        }

        /// <summary>
        /// The value "system" means follow the current thread's UI culture instead of a fixed
        /// language.
        /// </summary>
        private const String DEFAULT_LANGUAGE = "system";
        private static String Language = DEFAULT_LANGUAGE;

        /// <summary>
        /// Set by the Exit handler and read by the quit-event polling thread so it stops retrying
        /// once shutdown has begun.
        /// </summary>
        private bool isExiting;

        /// <summary>
        /// Runs once, before the first use of App, so Language is settled before
        /// Application_Startup calls SetLanguageDictionary.
        /// </summary>
        static App()
        {
            Utilities.CrashHandler.Initialize("AgentUI");

            try
            {
                // OpenSubKey returns null for a missing key, so the GetValue call then throws and
                // the general catch falls back to the default.
                using (RegistryKey LangKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SentinelAgent\Config"))
                {
                    // A value stored as something other than a string, such as a DWORD, fails this
                    // cast with InvalidCastException.
                    Language = (String)LangKey.GetValue("UILanguage", DEFAULT_LANGUAGE);
                }
            }
            catch (System.InvalidCastException)
            {
                Language = DEFAULT_LANGUAGE;
            }
            catch
            {
                Language = DEFAULT_LANGUAGE;
            }
            // The comparison ignores case, so a registry value of "System" also switches to the
            // culture name, e.g. "de-DE".
            if (Language.ToLower() == DEFAULT_LANGUAGE)
            {
                Language = System.Threading.Thread.CurrentThread.CurrentUICulture.Name;
            }
        }

        /// <summary>
        /// Method SetLanguageDictionary merges the localized string resources for the configured language
        /// into the app's resources. The `Language` string is determined when the class is first loaded.
        /// </summary>
        private void SetLanguageDictionary()
        {
            if (Language == "en-US")
            {
                // If current locale is English (US), return and do not attempt
                // to merge non-translated language dictionary.
                return;
            }
            ResourceDictionary dictionary = new ResourceDictionary();
            try
            {
                // For Language "fr-FR" this loads ..\Localization\StringResources.fr-FR.xaml; if
                // that file is missing, the IOException is swallowed and the default strings stay
                // in use.
                dictionary.Source = new Uri(@"..\Localization\StringResources." + Language + ".xaml", UriKind.Relative);
                this.Resources.MergedDictionaries.Add(dictionary);
            }
            catch (IOException) { }
        }

        /// <summary>
        /// Method RaiseStateChanged raises the AgentStateChanged event.
        /// </summary>
        /// <param name="oldState">The previous state</param>
        /// <param name="newState">The new state</param>
        protected virtual void RaiseStateChanged(TrayState oldState, TrayState newState)
        {
            // The null-conditional reads the field once, so this is a no-op with no subscribers;
            // handlers run on the thread that set currentState.
            AgentStateChanged_Handlers?.Invoke(oldState, newState);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            SetLanguageDictionary();

            System.Windows.Application.Current.Exit += (_, __) => { isExiting = true; };

            try
            {
                // Created without initial ownership; ownership is only taken by WaitOne below, and
                // UnauthorizedAccessException arises when an existing mutex of this name denies
                // access.
                mutex = new System.Threading.Mutex(false, "GarvoToAgentUI");
            }
            catch (UnauthorizedAccessException ex)
            {
                // When a Windows Forms message loop is running, that loop is ended; otherwise the
                // process is terminated with exit code 1.
                if(System.Windows.Forms.Application.MessageLoop)
                {
                    System.Windows.Forms.Application.Exit();
                    return;
                }
                else
                {
                    System.Environment.Exit(1);
                    return;
                }
            }
            
            // PipeDirection.In means this client only receives notifications and never writes to
            // the pipe.
            communicatorPipeClient = new Common.AsyncPipes.NamedPipeStreamClient("com_ui_notifications", PipeDirection.In);
            // Two separate assignments follow, so subscribers see two AgentStateChanged calls: one
            // clearing OnlineFlag, then one adding OfflineFlag.
            communicatorPipeClient.OnDisconnect += (() =>
            {
                // for some reason communicator pipe disconnected
                this.currentState = States.RemoveFlag(this.currentState, TrayState.OnlineFlag);
                this.currentState = States.AddFlag(this.currentState, TrayState.OfflineFlag);
            });
            communicatorPipeClient.MessageReceived += this.pipeClient_MessageReceived;
            // Starting is deferred until the first main window is set, because every dispatch
            // method reaches the UI through Core.CurrentWindow.
            Core.AfterInitialization += () =>
            {
                communicatorPipeClient.Start();
            };

            // A foreground thread that blocks here until the quit event exists; it returns on its
            // own only if the app begins exiting first.
            new Thread(() =>
            {
                while (quitEvent == null)
                {
                    try
                    {
                        // Only the Synchronize right is requested, which is enough to wait on the
                        // event.
                        quitEvent = System.Threading.EventWaitHandle.OpenExisting(QUIT_EVENT_NAME, System.Security.AccessControl.EventWaitHandleRights.Synchronize);
                    }
                    catch
                    {
                        // Application.Current can already be null late in shutdown, so it is
                        // checked before the cast.
                        if (System.Windows.Application.Current != null && ((App)System.Windows.Application.Current).isExiting)
                        {
                            return;
                        }
                        // Retries every 3000 ms until the event can be opened.
                        System.Threading.Thread.Sleep(3000);
                    }
                }
                // A timeout of -1 waits forever, and executeOnlyOnce=true means the callback runs
                // at most once.
                ThreadPool.RegisterWaitForSingleObject(quitEvent, (state, isTimeout) =>
                {
                    if (!isTimeout)
                    {
                        // Shutdown has to run on the UI thread, so it is posted to the dispatcher
                        // instead of being called from the thread-pool callback.
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            System.Windows.Application.Current.Shutdown();
                        }));
                    }
                }, null, -1, true);
            }).Start();

            // Crash reporting and tray-icon cleanup each sit in their own try, so a failure in one
            // does not skip the other before the process exits with code 0.
            AppDomain.CurrentDomain.UnhandledException += (object sndr, UnhandledExceptionEventArgs args) =>
            {
                try
                {
                    Utilities.CrashHandler.ReportUnhandledException(sndr, args);
                }
                catch { }

                try
                {
                    TaskbarIcon icon = Core.CurrentWindow.MyNotifyIcon;
                    if (icon != null)
                    {
                        icon.Visibility = System.Windows.Visibility.Hidden;
                        icon.Dispose();
                        icon = null;
                    }
                }
                catch(Exception) { }

                System.Environment.Exit(0);
            };

            // Waits up to 30000 ms (30 s) for ownership; if another instance still holds the mutex
            // after that, this instance exits.
            if (!mutex.WaitOne(30000, false))
            {
                // another instance has already been opened - kill current
                if (System.Windows.Forms.Application.MessageLoop)
                {
                    System.Windows.Forms.Application.Exit();
                    return;
                }
                else
                {
                    System.Environment.Exit(1);
                    return;
                }
            }
			
			// Stored in the AppDomain's named data slots for code that reads them by name.
			AppDomain.CurrentDomain.SetData("DataDirectory", Common.Constants.GetDataDirectoryPath("data\\"));
            AppDomain.CurrentDomain.SetData("LogsFilename", "ui.log");
        }
        
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            WindowCommands.CloseWindow();
            // ReleaseMutex succeeds only on the thread that owns the mutex; WaitOne acquired it in
            // Application_Startup.
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// Runs on whichever thread the pipe client raises it on, not on the UI thread.
        /// </summary>
        private void pipeClient_MessageReceived(Object sender, Common.AsyncPipes.MessageEventArgs args)
        {            
            
            try
            {              
                // Only the shared header is parsed first to read MessageId; the matching case then
                // re-parses the same bytes as the full notification type, and unknown ids are
                // ignored.
                NotificationBase notify = Common.ByteOperations.fromBytes<NotificationBase>(args.Message);

                switch(notify.MessageId)
                {
                    // Threat passes notify=true, fromHistory=false, while ThreatStart below passes
                    // notify=false, fromHistory=true.
                    case (UInt16)NotificationEventId.Threat:
                        ThreatUINotification threatEvent = Common.ByteOperations.fromBytes<ThreatUINotification>(args.Message);
                        DispatchThreatEvent(threatEvent, true, false);
                        break;
                    case (UInt16)NotificationEventId.TrayStateChange:
                        TrayStateChangeUINotification trayEvent = Common.ByteOperations.fromBytes<TrayStateChangeUINotification>(args.Message);
                        DispatchChangeTrayStateEvent(trayEvent);
                        break;
                    case (UInt16)NotificationEventId.UpdateUINotification:
                        ReloadUINotification reloadEvent = Common.ByteOperations.fromBytes<ReloadUINotification>(args.Message);
                        DispatchReloadNotification(reloadEvent);
                        break;
                    case (UInt16)NotificationEventId.DeviceControl:
                        DeviceControlUINotification deviceControlEvent = Common.ByteOperations.fromBytes<DeviceControlUINotification>(args.Message);
                        DispatchDeviceControlEventUINotification(deviceControlEvent);
                        break;
                    case (UInt16)NotificationEventId.ResetHistory:
                        ResetHistoryNotification resetHistoryEvent = Common.ByteOperations.fromBytes<ResetHistoryNotification>(args.Message);
                        DispatchResetHistoryNotification(resetHistoryEvent);
                        break;
                    case (UInt16)NotificationEventId.ThreatStart:
                        ThreatUINotification threatStartEvent = Common.ByteOperations.fromBytes<ThreatUINotification>(args.Message);
                        DispatchThreatEvent(threatStartEvent, false, true);
                        break;
                }
            }
            catch 
            {
                if (Debugger.IsAttached) Debugger.Break();
            }
        }

        private delegate void uiNewThreatChanger(Nullable<ThreatUINotification> notification, bool shouldNotify, bool fromHistory);
        private delegate void uiUpdateTimestampChanger(DateTime updateTimestamp);
        public delegate void NewMessageDelegate(Byte[] NewMessage);
        private delegate void uiStatusIconChanger(Icon newIcon, string tooltip);
        private delegate void uiIndicateInstallationCompleteChanger();
        private delegate void uiThreatHistoryChanger();
        private delegate void uiNewDeviceControlNotification(Nullable<DeviceControlUINotification> notification, bool shouldNotify);

        /// <summary>
        /// The <c>DispatchThreatEvent</c> passes a threat notification to the main window on its dispatcher thread.
        /// </summary>
        private static void DispatchThreatEvent(ThreatUINotification notification, bool notify, bool fromHistory)
        {
            try
            {
                // Invoke is synchronous, so the pipe thread waits until threatFound returns; any
                // failure, including a null CurrentWindow, is swallowed.
                Core.CurrentWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new uiNewThreatChanger(Core.CurrentWindow.threatFound),
                notification, notify, fromHistory);
            }
            catch { }
        }

        private static void DispatchDeviceControlEventUINotification(DeviceControlUINotification notification)
        {
            try
            {
                // Device control notifications always pass shouldNotify=true.
                Core.CurrentWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new uiNewDeviceControlNotification(Core.CurrentWindow.deviceControlUIFound),
                notification, true);
            }
            catch { }
        }

        private static void DispatchChangeTrayStateEvent(TrayStateChangeUINotification notification)
        {
            try
            {
                // Icon and tooltip are resolved on the pipe thread before dispatching; if any step
                // throws, currentState is left unchanged.
                Icon icon = States.GetIconForState(notification.Code);
                string tooltip = States.GetUserStringForState(notification.Code);
                Core.CurrentWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new uiStatusIconChanger(Core.CurrentWindow.changeTrayIcon),
                    icon, tooltip);
                ((App)(App.Current)).currentState = notification.Code;
            }
            catch { }
        }

        /// <summary>
        /// Reads the Run key value and trims quotes and spaces, e.g. "\"ui.exe\" " becomes ui.exe;
        /// a missing key or value throws, and the exception reaches the catch in
        /// pipeClient_MessageReceived.
        /// </summary>
        private static string GetAgentUIPath()
        {
            using (RegistryKey autoStart = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                return ((string)autoStart.GetValue("Sentinel Agent")).Trim(new char[] { '"', ' ' });
            }
        }

        private static void DispatchReloadNotification(ReloadUINotification notification)
        {
            var agentUiPath = GetAgentUIPath();

            // A new process starts only if the registered path exists and differs, by exact string
            // comparison, from this assembly's location.
            if (agentUiPath != null && File.Exists(agentUiPath) && agentUiPath != Assembly.GetExecutingAssembly().Location)
            {
                Process.Start(agentUiPath);

                // The new process is launched first; this thread then only posts Shutdown to the
                // UI dispatcher.
                new Thread(() =>
                {
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        System.Windows.Application.Current.Shutdown();
                    }));
                }).Start();
            }
        }

        private static void DispatchResetHistoryNotification(ResetHistoryNotification notification)
        {
            // There is no local try here, so exceptions reach the catch in
            // pipeClient_MessageReceived.
            Core.CurrentWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal,
                new uiThreatHistoryChanger(Core.CurrentWindow.resetHistory));
        }

        /// <summary>
        /// Read from the registry on every access: a nonzero EnableThreatHistory DWORD gives true,
        /// while a missing key, a missing value or a non-int value gives false.
        /// </summary>
        public bool threatHistoryEnable
        {
            get
            {
                try
                {
                    using (RegistryKey configKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SentinelAgent\Config"))
                    {
                        return ((int)configKey.GetValue("EnableThreatHistory")) == 0 ? false : true;
                    }
                }
                catch 
                {
                    return false;
                }
            }
        }
        public static string version
        {
            get { return ver.ToString(); }
        }
    }
}
