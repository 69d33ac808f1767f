/*
 * Manages one service ID's remote-access session and its settings, and shows the session state to
 * the UI through bindings. Assigning ActiveConnection queues DoExpose, which starts a KNX IP,
 * Selsatia or TCP proxy handler for each enabled setting group. Clearing the connection calls
 * DoUnexpose, which disposes them. The handler fields and the _exposed flag are the shared state.
 * Every status property is computed when it is read, so NotifyExposeChanged must be raised after
 * each change. The view model also runs the optional external commands configured for after
 * connect and after disconnect. It also runs a timing check on demand and passes the handlers'
 * opened and closed proxy reports to SdaConnectViewModel.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using LibSdaClient;
using log4net;
using SdaClientProtocolProxies;
using SdaClientProtocolProxies.KnxIp;
using SdaClientProtocolProxies.ProxyHandlers;
using SdaClientProtocolProxies.Settings;
using SdaWindowsClient.Properties;

namespace SdaWindowsClient.ViewModels
{
  public class ControlCenterViewModel : INotifyPropertyChanged, IDisposable , IConnectionNotifications
  {
    // constructor for Designer only
    public ControlCenterViewModel() : this(new ServiceId("SD-YYYYYYYF-CV2X9ZEQ-5G", true), null)
    {
    }

    private readonly ServiceId _serviceId;
    private readonly Action<string> _addLineToConnectionLog;
    /// <summary>
    /// Loaded once per service ID in the constructor; every settings property below reads through
    /// it.
    /// </summary>
    private readonly ServiceIdSettings _settings;

    /// <summary>
    /// A null connection means not connected. IsExposePossible and IsEditable both depend on it.
    /// </summary>
    private ActiveConnection _connection;
    /// <summary>
    /// Set true only after every enabled handler has started in DoExpose. Set false in DoUnexpose.
    /// </summary>
    private bool _exposed;
    private EtsClientHandler _etsClientHandler;
    private SelsatiaHandler _selsatiaHandler;
    private TcpHandler _tcpHandler;

    private string _extCmdErrorInfo;

    public ServiceId ServiceId
    {
      get { return _serviceId; }
    }

    public ControlCenterViewModel(ServiceId serviceId, Action<string> addLineToConnectionLog)
    {
      _serviceId = serviceId;
      _addLineToConnectionLog = addLineToConnectionLog;
      _settings = ServiceIdSettings.GetSettingsWithCache(serviceId);

      // The view model and a property name are passed with the expose and unexpose commands.
      // NotifyExposeChanged raises both IsExposePossible and IsUnexposePossible.
      DoExposeCommand = new CommandHandler(DoExpose, () => IsExposePossible, this, new[] { "IsExposePossible" });
      DoUnexposeCommand = new CommandHandler(DoUnexpose, () => IsUnexposePossible, this, new[] { "IsUnexposePossible" });
      // Adds a default row to the TCP proxy list. This command can always run.
      DoAddTcpRowCommand = new CommandHandler(() => TcpProxySettings.TcpProxyList.Add(new TcpProxySetting()), () => true);
      // The timing check can run only while exposed. It is tied to IsUnexposePossible, which
      // returns the same _exposed value.
      DoCheckTiming = new CommandHandler(CheckTiming, () => _exposed, this, new[] { "IsUnexposePossible" });
      DoDeleteTcpRowCommand =
        new CommandHandler(
          () =>
          {
            // Out-of-range indexes, such as -1, are ignored and nothing is removed.
            if (SelectedTcpProxyRow >= 0 && SelectedTcpProxyRow < TcpProxySettings.TcpProxyList.Count)
              TcpProxySettings.TcpProxyList.RemoveAt(SelectedTcpProxyRow);
          }, () => true);
      // Copies the text form of whatever the command parameter is.
      CopyToClipboard = new CommandHandler(source => Clipboard.SetText(source.ToString()));
    }

    void CheckTiming()
    {
      // Without a client and resolver there is nothing to measure, so the call is logged and
      // nothing is shown.
      if (_connection == null || _connection.Client == null || _connection.Client.Resolver == null)
      {
        Loggers.Connection.Error("cal to CheckTiming with no connection active");
        return;
      }

      var sb = new StringBuilder(Environment.NewLine);
      sb.AppendLine(string.Format(Resources.CommunicationCheck, _connection.DisguisedServiceId));
      sb.AppendLine();

      using (MouseService.GetWaitCursor())
      {
        var tcpTimer = new Stopwatch();
        tcpTimer.Start();
        // Times one synchronous resolver call, bounded by the global SDA timeout, and reports it
        // as the single round trip.
        _connection.Client.Resolver.GetHostByNameSync(string.Empty, (uint)GlobalSettings.SdaTimeout.TotalMilliseconds);
        tcpTimer.Stop();
        var singleDuration = tcpTimer.Elapsed;

        var tester = new UdpLatencyTester(_connection.Client);
        // If the UDP run fails, the SdaException is thrown before any log line or message box is
        // produced.
        if (!tester.Run(20, 100))
          throw new SdaException(Resources.ErrorPerformingCommunicationCheck);

        // Milliseconds are cut to whole numbers, so 12.9 ms is reported as 12.
        sb.AppendFormat(Resources.SingleSdaConnectorRoundtrip, (int)singleDuration.TotalMilliseconds);
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendFormat(Resources.UdpSdaConnectorRoundtrip, tester.ActualTelegramCount);
        sb.AppendLine();
        sb.AppendFormat(Resources.UdpRoundtripAverage, (int)tester.AverageDuration.TotalMilliseconds);
        sb.AppendLine();
        sb.AppendFormat(Resources.UdpRoundtripMinimum, (int)tester.MinDuration.TotalMilliseconds);
        sb.AppendLine();
        sb.AppendFormat(Resources.UdpRoundtripMaximum, (int)tester.MaxDuration.TotalMilliseconds);
        sb.AppendLine();
      }

      // The log callback is optional here; the report is still shown in the message box.
      if (_addLineToConnectionLog != null)
        _addLineToConnectionLog(sb.ToString());
      MessageBox.Show(sb.ToString(), Resources.ProductName);
    }

    internal ActiveConnection ActiveConnection
    {
      get { return _connection; }

      set
      {
        // Assigning the same connection again does not expose again.
        if (_connection == value)
          return;

        _connection = value;

        // Teardown only runs if something is exposed. A null or broken connection with nothing exposed
        // just refreshes the bindings.
        if ((_connection == null || _connection.Client == null) && _exposed)
        {
          DoUnexpose();
        }
        else if (_connection != null && _connection.Client != null)
        {
          // Queued at Background priority, so the setter returns and bindings refresh before the
          // handlers start on the UI thread.
          Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(DoExpose));
        }

        // Raised at once, so IsEditable and IsExposePossible reflect the new connection before the
        // queued expose runs.
        NotifyExposeChanged();
      }
    }

    public ICommand DoExposeCommand { get; private set; }
    public ICommand DoUnexposeCommand { get; private set; }
    public ICommand DoAddTcpRowCommand { get; private set; }
    public ICommand DoDeleteTcpRowCommand { get; private set; }
    public ICommand DoCheckTiming { get; private set; }
    public ICommand CopyToClipboard { get; private set; }

    public int SelectedTcpProxyRow { get; set; }

    /// <summary>
    /// Runs on the UI thread with the main window disabled. The finally block re-enables it even if
    /// a handler throws. In that case _exposed stays false, and the handlers already started are
    /// disposed again.
    /// </summary>
    void DoExpose()
    {
      try
      {
        // Blocks user input while handlers start. MessageBoxes shown during this time still work
        // because they are separate windows.
        Application.Current.MainWindow.IsEnabled = false;

        // Clears any earlier external command error before the after-connect command can set a new
        // one.
        ExtCmdErrorInfo = string.Empty;

        string etsHandlerErrorMessage = null;

        // The ETS5 hint is shown before the wait cursor and before any handler starts.
        if (KnxIpSettings.IsEnabled && new EtsHelper().IsProjectConnectionEnabledForEts5)
          MessageBox.Show(Resources.Ets5ProjectConnectionsEnabledHint, Resources.ProductName,MessageBoxButton.OK,MessageBoxImage.Warning);

        using (MouseService.GetWaitCursor())
        {
          if (KnxIpSettings.IsEnabled)
          {
            // The handler gets a callback for marshalling work onto the UI thread. It also gets
            // this object for opened and closed proxy reports.
            _etsClientHandler = new EtsClientHandler(_connection, _addLineToConnectionLog, _settings.KnxIpSettings.ExposePrefix, _settings.KnxIpSettings.ExposeOnlySdaTunnelingServer,
                                                     CallInMainThreadWithWaitCursor, this, !UserSettings.Default.EnableEtsAccessForLan, true);
            // Device list changes refresh the KNX status properties. DoUnexpose removes this
            // subscription before disposing the handler.
            _etsClientHandler.Devices.CollectionChanged += KnxIpDevicesOnCollectionChanged;

            // The KNX handler reports problems as a returned message, not an exception. The
            // message is shown only after the UI has been refreshed.
            etsHandlerErrorMessage = _etsClientHandler.DoExpose();
          }

          if (SelsatiaSettings.IsEnabled)
          {
            _selsatiaHandler = new SelsatiaHandler(_connection, _addLineToConnectionLog, this);
            _selsatiaHandler.DoExpose();
          }

          if (TcpProxySettings.IsEnabled)
          {
            _tcpHandler = new TcpHandler(_connection, _addLineToConnectionLog, this);
            _tcpHandler.DoExpose();
          }

          // The after-connect command runs after _exposed is set. A failure to start it is
          // recorded in ExtCmdErrorInfo and does not undo the expose.
          _exposed = true;

          if (ExternalCmdSettings.IsEnabled && !string.IsNullOrEmpty(ExternalCmdSettings.CommandAfterConnect))
          {
            StartExternalCommand(ExternalCmdSettings.CommandAfterConnect, ExternalCmdSettings.CommandAfterConnectArgs);
          }
        }

        NotifyExposeChanged();

        if (!string.IsNullOrEmpty(etsHandlerErrorMessage))
          MessageBox.Show(etsHandlerErrorMessage, Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Error);
      }
      catch
      {
        // Tears down whatever handlers were already created. This also runs the after-disconnect
        // command and re-enables the window before the original exception is rethrown.
        DoUnexpose();
        throw;
      }
      finally
      {
        Application.Current.MainWindow.IsEnabled = true;
      }
    }

    private void StartExternalCommand(string filename, string arguments)
    {
      // FileName is the configured command. Arguments are set only when some are configured.
      Process proc = new Process { StartInfo = { FileName = filename } };
      if (!string.IsNullOrEmpty(arguments))
        proc.StartInfo.Arguments = arguments;

      try
      {
        proc.Start();
        // When waiting is configured, this blocks the calling thread until the process exits so
        // its exit code can be logged.
        if (ExternalCmdSettings.WaitToFinish)
        {
          proc.WaitForExit();
          _addLineToConnectionLog(string.Format(Resources.StartedProcessAndResult, filename, arguments, proc.ExitCode));
        }
        else
        {
          _addLineToConnectionLog(string.Format(Resources.StartedProcess, filename, arguments));
        }
      }
      catch (Exception ex)
      {
        string errorMessage = string.Format(Resources.FailedToStartProcess, filename, ex.Message);
        ExtCmdErrorInfo = errorMessage;
        _addLineToConnectionLog(errorMessage);
      }
      finally
      {
        // Releases only this Process object. A process started without waiting keeps running.
        proc.Dispose();
      }
    }

    void CallInMainThreadWithWaitCursor(Action action)
    {
      // From another thread the action is queued without a wait cursor. On the UI thread it runs
      // at once, with the wait cursor shown.
      if (!Application.Current.Dispatcher.CheckAccess())
        Application.Current.Dispatcher.BeginInvoke(action);
      else
      {
        using (MouseService.GetWaitCursor())
          action();
      }
    }

    void KnxIpDevicesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
    {
      // Dispatch call so that ui colleciton changes (which will be done first!) are handled
      Application.Current.Dispatcher.BeginInvoke(new Action(NotifyKnxIpExposeChanged));
    }

    void DoUnexpose()
    {
      try
      {

        Application.Current.MainWindow.IsEnabled = false;
        using (MouseService.GetWaitCursor())
        {
          // Each handler is unsubscribed and disposed, then set to null. This way a second call to
          // DoUnexpose, or the one made from DoExpose's catch, does nothing for that handler.
          if (_etsClientHandler != null)
          {
            _etsClientHandler.Devices.CollectionChanged -= KnxIpDevicesOnCollectionChanged;
            _etsClientHandler.Dispose();
            _etsClientHandler = null;
          }

          if (_selsatiaHandler != null)
          {
            _selsatiaHandler.Dispose();
            _selsatiaHandler = null;
          }

          if (_tcpHandler != null)
          {
            _tcpHandler.Dispose();
            _tcpHandler = null;
          }
          _exposed = false;
        }
        NotifyExposeChanged();

      }
      finally
      {
        // Runs even if disposing a handler throws, and even when nothing was exposed, for example
        // when Dispose is called.
        if (ExternalCmdSettings.IsEnabled && !string.IsNullOrEmpty(ExternalCmdSettings.CommandAfterDisconnect))
        {
          StartExternalCommand(ExternalCmdSettings.CommandAfterDisconnect, ExternalCmdSettings.CommandAfterDisconnectArgs);
        }
        Application.Current.MainWindow.IsEnabled = true;
      }
    }

    #region Knx ip part

    public bool HasKnxIpExposeErrors
    {
      get
      {
        if (_exposed && _etsClientHandler != null)
        {
          // The only KNX error state is having no published device while exposed.
          return _etsClientHandler.Devices.Where(d => d.IsPublished).Count() == 0;
        }

        return false;
      }
    }
    public string KnxIpExposeErrorInfo
    {
      get
      {
        if (!HasKnxIpExposeErrors)
          return null;

        return Resources.MessageNoKnxIpDeviceFound;
      }
    }

    public KnxIpDeviceList KnxIpDevices
    {
      get
      {
        // Null until the first expose creates the handler, and again after DoUnexpose.
        if (_etsClientHandler != null && _etsClientHandler.Devices != null)
          return _etsClientHandler.Devices;
        return null;
      }
    }

    public string KnxIpExposeInfo
    {
      get
      {
        if (!_exposed || _etsClientHandler == null)
        {
          return Resources.NotActive;
        }

        var sb = new StringBuilder();
        sb.AppendLine(Resources.MessageSuccessfullyStartedKnxIp);
        sb.AppendLine();

        // Only published devices are listed. Each line includes the local proxy endpoint that the
        // device list reports for that device.
        var publishedKnxIpDevices = _etsClientHandler.Devices.Where(d => d.IsPublished);
        if (!publishedKnxIpDevices.Any())
        {
          sb.AppendLine(string.Format("- {0} - ", Resources.None));
        }
        else
        {

          foreach (KnxIpDevice device in publishedKnxIpDevices)
          {
            sb.AppendLine(string.Format(Resources.MessageKnxIpDeviceConnected,
            device.Name,
            device.IpAddress,
            device.KnxIpPort,
            device.IndividualAddress,
            _etsClientHandler.Devices.GetLocalProxyEndpoint(device),
            device.UsesOptimizedKnx ? string.Format(" ({0})", Resources.OptimizedKnx) : string.Empty)
              );
          }

        }
        return sb.ToString();
      }
    }

    public string KnxIpExposeSummary
    {
      get
      {
        if (!_exposed || _etsClientHandler == null)
        {
          return Resources.NotActive;
        }

        int deviceCount = _etsClientHandler.Devices.Where(d => d.IsPublished).Count();

        // Returns null, not a message, when exposed with zero published devices.
        // HasKnxIpExposeErrors covers that case.
        if (deviceCount == 0)
          return null;

        // For example, three published devices give the KnxIpDevicesFound text with 3. The
        // optimized suffix depends only on the first published device.
        string message = string.Format(Resources.KnxIpDevicesFound, deviceCount);
        if (_etsClientHandler.Devices.First(d => d.IsPublished).UsesOptimizedKnx)
          message += " (" + Resources.OptimizedKnx + ")";
        return message;
      }
    }

    #endregion

    #region Selsatia

    public bool HasSelsatiaExposeErrors
    {
      get
      {
        // Requires both _exposed and a live handler, so a stale handler state is not shown after
        // unexpose.
        return _exposed && _selsatiaHandler != null && _selsatiaHandler.HasExposeErrors;
      }
    }

    public string SelsatiaExposeErrorInfo
    {
      get
      {
        if (!HasSelsatiaExposeErrors)
          return null;

        var sb = new StringBuilder();
        sb.AppendLine(Resources.ErrorStartingSelsatiaRemoteConnection);
        sb.AppendLine();

        // The error text comes straight from the handler.
        sb.AppendLine(_selsatiaHandler.ErrorState);

        return sb.ToString();
      }
    }

    public string SelsatiaExposeInfo
    { get
        {
        if (!_exposed || _selsatiaHandler == null)
        {
          return Resources.NotActive;
        }

        var sb = new StringBuilder();
        sb.AppendLine(Resources.SucessfullyStartedSelsatiaConnection);
        sb.AppendLine();

        var connectionInfo = _selsatiaHandler.ConnectionInfo;

        // An empty connection info is shown as the "- None -" placeholder.
        if (string.IsNullOrEmpty(connectionInfo))
        {
          sb.AppendLine(string.Format("- {0} - ", Resources.None));
        }
        else
        {
          sb.AppendLine(connectionInfo);
        }

        return sb.ToString();
      }
    }

    #endregion

    #region Tcp 
    public bool HasTcpExposeErrors
    {
      get
      {
        if (_exposed)
        {
          // Checks the settings rows, not _tcpHandler. A row counts as failed when its
          // ConnectionErrorInfo is non-empty.
          return TcpProxySettings.TcpProxyList.Any(p => !string.IsNullOrEmpty(p.ConnectionErrorInfo)); 
        }

        return false;
      }
    }

    public string TcpExposeErrorInfo
    {
      get
      {
        if (!HasTcpExposeErrors)
          return null;

        var sb = new StringBuilder();
        sb.AppendLine(Resources.TcpConnectionsNotStartedSuccessfully);
        sb.AppendLine();

        // Lists only the failed rows. TcpExposeInfo lists the rest, so each row appears in exactly
        // one of the two texts.
        foreach (var setting in TcpProxySettings.TcpProxyList.Where(p => !string.IsNullOrEmpty(p.ConnectionErrorInfo)))
        {
          sb.AppendLine(string.Format(Resources.LocalPortConnectedTo,
                                      setting.LocalPort, setting.RemoteIpOrDns, setting.RemotePort,
                                      OptionalCommentFormat(setting.Comment),
                                      setting.ConnectionErrorInfo)
            );
        }

        return sb.ToString();
      }
    }
    #endregion
    public bool HasExtCmdErrors
    {
      get
      {
        return !string.IsNullOrEmpty(_extCmdErrorInfo);
      }
    }
    public string ExtCmdErrorInfo
    {
      get
      {
        return _extCmdErrorInfo;
      }
      set
      {
        _extCmdErrorInfo = value;
        OnPropertyChanged("ExtCmdErrorInfo");
        OnPropertyChanged("HasExtCmdErrors");
      }
    }

    string OptionalCommentFormat(string comment)
    {
      // A comment of "office" becomes " (office)". An empty or null comment adds nothing.
      return string.IsNullOrEmpty(comment)
               ? string.Empty
               : string.Format(" ({0})", comment);
    }

    public string TcpExposeInfo
    {
      get
      {
        if (!_exposed || _tcpHandler == null)
        {
          return Resources.NotActive;
        }

        // Rows with no error text are reported as started.
        var list = TcpProxySettings.TcpProxyList.Where(p => string.IsNullOrEmpty(p.ConnectionErrorInfo));

        var sb = new StringBuilder();
        sb.AppendLine(Resources.SucessfullyStartedTcpConnections);
        sb.AppendLine();

        if (!list.Any())
        {
          sb.AppendLine(string.Format("- {0} - ", Resources.None));
        }
        else
        {
          foreach (var setting in list)
          {
            sb.AppendLine(string.Format(Resources.LocalPortTo,
                                        setting.LocalPort, setting.RemoteIpOrDns, setting.RemotePort,
                                        OptionalCommentFormat(setting.Comment)
              ));
          }
        }

        return sb.ToString();
      }
    }


    /// <summary>
    /// The status getters have no backing fields that raise events. Any change to _connection,
    /// _exposed or a handler needs this call, or bindings keep showing stale text.
    /// </summary>
    private void NotifyExposeChanged()
    {
      OnPropertyChanged("IsExposePossible");
      OnPropertyChanged("IsUnexposePossible");
      OnPropertyChanged("IsEditable");
      OnPropertyChanged("IsEditableAndKnxIpEnabled");

      OnPropertyChanged("HasSelsatiaExposeErrors");
      OnPropertyChanged("SelsatiaExposeErrorInfo");
      OnPropertyChanged("SelsatiaExposeInfo");

      OnPropertyChanged("HasTcpExposeErrors");
      OnPropertyChanged("TcpExposeErrorInfo");
      OnPropertyChanged("TcpExposeInfo");

      NotifyKnxIpExposeChanged();
    }

    /// <summary>
    /// Also raised on its own, through the dispatcher, when the KNX device list changes.
    /// </summary>
    private void NotifyKnxIpExposeChanged()
    {
      OnPropertyChanged("HasKnxIpExposeErrors");
      OnPropertyChanged("KnxIpExposeErrorInfo");
      OnPropertyChanged("KnxIpExposeInfo");
      OnPropertyChanged("KnxIpExposeSummary");

      OnPropertyChanged("KnxIpDevices");
    }

    /// <summary>
    /// Exposing needs a connection and nothing already exposed.
    /// </summary>
    public bool IsExposePossible
    {
      get { return !_exposed && _connection != null; }
    }

    public bool IsUnexposePossible
    {
      get { return _exposed; }
    }

    // Editing settings is not possible when connected
    public bool IsEditable
    {
      get { return _connection == null; }
    }

    public bool IsKnxIpEnabled
    {
      get
      {
        return KnxIpSettings.IsEnabled;
      }
      set
      {
        KnxIpSettings.IsEnabled = value;
        OnPropertyChanged("IsKnxIpEnabled");
        // IsEditableAndKnxIpEnabled depends on this flag, so it is raised here as well.
        OnPropertyChanged("IsEditableAndKnxIpEnabled");
      }
    }

    public bool IsEditableAndKnxIpEnabled
    {
      get { return IsEditable && KnxIpSettings.IsEnabled; }
    }

    public KnxIpProxySettings KnxIpSettings
    {
      get { return _settings.KnxIpSettings; }
    }

    public SelsatiaProxySettings SelsatiaSettings
    {
      get { return _settings.SelsatiaSettings;}
    }
    public TcpProxySettings TcpProxySettings
    {
      get { return _settings.TcpSettings; }
    }

    public ExternalCommandSettings ExternalCmdSettings
    {
      get { return _settings.ExternalCmdSettings; }
    }

    public string TcpPortInfo
    {
      get
      {
        // The well-known port list is inserted on a new line of the TcpPortInfo text.
        return string.Format(Resources.TcpPortInfo, Environment.NewLine, TcpPortConverter.GetTcpPortWellKnownList());
      }
    }

    // ----- IDisposable
    #region IDisposable Members

    public void Dispose()
    {
      // Always calls DoUnexpose, so the after-disconnect command runs on disposal even when
      // nothing was exposed.
      DoUnexpose();
    }

    #endregion

    public event PropertyChangedEventHandler PropertyChanged;

    [Annotations.NotifyPropertyChangedInvocator]
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      // Copying the handler to a local avoids a null call if the last subscriber detaches between
      // the check and the invocation.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
    }

    public void AddOpenedConnection(string id, string type, string details)
    {
      // Proxy handlers call this through IConnectionNotifications. The report is forwarded to the
      // static list in SdaConnectViewModel.
      SdaConnectViewModel.AddOpenedConnection(new SdaConnectViewModel.ProxyConnectionInfo(){Id = id, Type = type, Details = details});
    }

    public void RemoveOpenedProxy(string id)
    {
      SdaConnectViewModel.RemoveOpenedProxy(id);
    }
  }

  class EtsHelper
  {
    public bool IsProjectConnectionEnabledForEts5 { get; private set; }

    public EtsHelper()
    {
      string userSettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "KNX", "ETS5", "user.settings");
      if (File.Exists(userSettingsFile))
      {
        // The check is case-insensitive because the file text is lowercased first. It is a plain
        // substring match. When the file is missing, the flag stays false.
        IsProjectConnectionEnabledForEts5 = File.ReadAllText(userSettingsFile).ToLowerInvariant().Contains("<useprojectdefaultconnection>true");
      }
    }
  }

}
