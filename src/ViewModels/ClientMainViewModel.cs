/*
 * Main window view model that links a connect view model to a control center view model, keeps an
 * in-memory connection log, and exposes user settings and log-file commands. The connect view
 * model is built first with AddLineToConnectionLog as its log sink. Its property changes drive
 * InitSubViewModels, which replaces the control center when the visible service id changes, and
 * they also forward ActiveConnection to the current control center. Log lines are appended under a
 * lock and announced through ConnectionLog, which an optional log window shows by binding to this
 * instance. When the main window closes, the connect view model is disposed and the control center
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using SdaClientProtocolProxies;
using SdaWindowsClient.Annotations;
using SdaWindowsClient.Controls;
using SdaWindowsClient.Properties;

namespace SdaWindowsClient.ViewModels
{
    public class ClientMainViewModel : INotifyPropertyChanged
    {
        private SdaConnectViewModel _connectViewModel;
        private ControlCenterViewModel _controlCenterViewModel;
        /// <summary>
        /// Every read and every write of this builder locks on the builder itself.
        /// </summary>
        private readonly StringBuilder _connectionLog = new StringBuilder();

        public ClientMainViewModel()
        {
            // The log method is passed as a delegate, so the connect view model writes into this
            // instance's log and raises ConnectionLog changes.
            _connectViewModel = new SdaConnectViewModel(AddLineToConnectionLog);

            _connectViewModel.PropertyChanged += ConnectViewModelOnPropertyChanged;

            // Called directly because the handler above only reacts to later changes; with no
            // visible service id yet, this leaves the control center null.
            InitSubViewModels();

            ClearLogFilesOnNextCloseCommand = new CommandHandler(
                () =>
                {
                    UserSettings.Default.ClearLogFilesOnNextClose = true;
                    MessageBox.Show(Resources.LogFilesWillBeClearedOnNextClose, Resources.ProductName);
                },
                () => true, this, new string[0]);

            ZipLogFilesCommand = new CommandHandler(
                PerformZipLogFiles,
                () => true, this, new string[0]);

            // The closing hook is attached only if an application and its main window already
            // exist when this view model is built; otherwise nothing is disposed on close.
            if (Application.Current != null)
            {
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Closing += MainWindowOnClosing;
                }
            }
        }

        private void PerformZipLogFiles()
        {
            var saveFileDialog = new SaveFileDialog {DefaultExt = ".zip", Filter = "ZIP|*.zip"};

            bool? dialogResult = saveFileDialog.ShowDialog();
            // ShowDialog returns true only when the user confirms a file name; false or null
            // (cancelled) skips zipping.
            if (dialogResult.GetValueOrDefault() && dialogResult.HasValue)
            {
                Loggers.ZipLogFiles(saveFileDialog.FileName);
                // The chosen path is copied to the clipboard and then reported, with the format
                // receiving the path and a newline as its two arguments.
                Clipboard.SetText(saveFileDialog.FileName);

                MessageBox.Show(string.Format(Resources.LogFileZipCreatedAt, saveFileDialog.FileName, Environment.NewLine),
                    Resources.ProductName);
            }
        }

        public ICommand ClearLogFilesOnNextCloseCommand { get; private set; }
        public ICommand ZipLogFilesCommand { get; private set; }

        public bool ShowLogWindow
        {
            get
            {
                return _logWindow != null && _logWindow.Visibility == Visibility.Visible;
            }
            set
            {
                // With no window open, setting false does nothing and raises no change; setting
                // true creates a window bound to this instance so it displays ConnectionLog.
                if (_logWindow == null)
                {
                    if (value == false)
                    {
                        return;
                    }
                    
                    _logWindow = new ConnectionLog {DataContext = this, Owner = Application.Current.MainWindow};
                    _logWindow.Show();
                    _logWindow.BringIntoView();
                    // When the window unloads, the handler below drops the reference, so the next
                    // true builds a fresh window.
                    _logWindow.Unloaded += LogWindowOnUnloaded;
                }
                else
                {
                    // An existing window is only hidden or shown, not recreated, so its content
                    // stays in place.
                    _logWindow.Visibility = value ? Visibility.Visible : Visibility.Hidden;
                }
                OnPropertyChanged("ShowLogWindow");
            }
        }

        private void LogWindowOnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            _logWindow.Unloaded -= LogWindowOnUnloaded;
            _logWindow = null;
            OnPropertyChanged("ShowLogWindow");
        }

        private void MainWindowOnClosing(object sender, CancelEventArgs cancelEventArgs)
        {
            // Only the connect view model is disposed here; the control center is cleared, which
            // notifies bindings of a null value.
            _connectViewModel.Dispose();
            ControlCenterViewModel = null;
        }

        private void ConnectViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            // A new visible service rebuilds the control center; an ActiveConnection change is
            // copied into the current control center only if one exists.
            if (propertyChangedEventArgs.PropertyName == "CurrentEffectivelyVisibleServiceId")
            {
                InitSubViewModels();
            }
            if (ControlCenterViewModel != null && propertyChangedEventArgs.PropertyName == "ActiveConnection")
            {
                ControlCenterViewModel.ActiveConnection = _connectViewModel.ActiveConnection;
            }
        }

        /// <summary>
        /// These settings properties read and write UserSettings.Default directly and raise no
        /// change notification.
        /// </summary>
        public bool EnableSelsatiaFeaturesByDefault
        {
            get { return UserSettings.Default.EnableSelsatiaFeaturesByDefault; }
            set { UserSettings.Default.EnableSelsatiaFeaturesByDefault = value; }
        }

        public bool SavePasswordOfLastUser
        {
            get { return UserSettings.Default.SavePasswordOfLastUser; }
            set { UserSettings.Default.SavePasswordOfLastUser = value; }
        }

        public bool EnableEtsAccessForLan
        {
            get { return UserSettings.Default.EnableEtsAccessForLan; }
            set { UserSettings.Default.EnableEtsAccessForLan = value; }
        }

        public bool ExtendedLogging
        {
            get { return UserSettings.Default.ExtendedLogging; }
            set { UserSettings.Default.ExtendedLogging = value; }
        }

        /// <summary>
        /// Static, so the log window reference is shared by every instance of this class.
        /// </summary>
        private static ConnectionLog _logWindow;

        public string SoftwareInfo
        {
            get
            {
                // Version data is read from the assembly file on every get.
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                return $"{fileVersionInfo.LegalCopyright} {fileVersionInfo.CompanyName}{Environment.NewLine}Build version #{fileVersionInfo.FileVersion}";
            }
        }

        public string ConnectionLog
        {
            get
            {
                lock (_connectionLog)
                {
                    return _connectionLog.ToString();
                }
            }
        }

        /// <summary>
        /// Each line goes to the connection logger first and then into the buffer under the lock;
        /// the change notification is raised after the lock is released.
        /// </summary>
        internal void AddLineToConnectionLog(string text)
        {
            Loggers.Connection.InfoFormat("Info log: {0}", text);
            
            lock (_connectionLog)
            {
                _connectionLog.AppendLine(text);
            }

            OnPropertyChanged("ConnectionLog");
        }

        private void InitSubViewModels()
        {
            ServiceId serviceId = _connectViewModel.CurrentEffectivelyVisibleServiceId;
            if (serviceId == null)
            {
                ControlCenterViewModel = null;
                return;
            }

            // Only an exposed control center holds proxies. Disposing any other would only run its
            // after-disconnect command.
            if (_controlCenterViewModel != null && _controlCenterViewModel.IsUnexposePossible)
            {
                _controlCenterViewModel.Dispose();
                _controlCenterViewModel = null;
            }

            // Example: switching from service A to B disposes A's control center only when its
            // IsUnexposePossible is true, and in every case a new one for B is assigned and
            // announced.
            ControlCenterViewModel = new ControlCenterViewModel(serviceId, AddLineToConnectionLog);
        }

        public SdaConnectViewModel ConnectViewModel
        {
            get { return _connectViewModel; }
        }

        public ControlCenterViewModel ControlCenterViewModel
        {
            get
            {
                return _controlCenterViewModel;
            }
            private set
            {
                _controlCenterViewModel = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Copying the handler to a local means a subscriber that detaches between the null
            // check and the call cannot cause a null invocation; CallerMemberName supplies the
            // calling property's name when none is passed.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
