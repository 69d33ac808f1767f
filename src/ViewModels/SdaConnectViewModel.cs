/*
 * View model behind the connection dialog of a WPF client: it logs a user in to obtain the list of
 * services, or connects straight to a service id ("quick connect"), then tracks the open
 * connection and the proxy sessions running over it. All work goes through one lazily created
 * SdaClient that PerformConnectAndShowError builds, uses and disposes again on failure. Login,
 * connect and disconnect change a small set of fields (_sdaClient, _connectedService,
 * _quickConnected, _activeConnection), and every bound flag such as IsConnected or
 * IsLogoutPossible is computed from them and re-announced through
 * UpdateConnectionRelatedProperties. When the client reports a disconnect and auto reconnect is
 * on, a timer retries on the UI thread until a connect succeeds or a disconnect stops it. Open
 * proxy sessions live in a static, locked list that static methods update, and those methods
 * notify the most recently constructed instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LibSdaClient;
using log4net;
using log4net.Repository.Hierarchy;
using SdaClientProtocolProxies;
using SdaClientProtocolProxies.KnxIp;
using SdaClientProtocolProxies.Settings;

namespace SdaWindowsClient.ViewModels
{
  public class SdaConnectViewModel : INotifyPropertyChanged, IDisposable
  {
    /// <summary>
    /// Receives human-readable lines for the connection log: established, closed, disconnected and
    /// reconnect messages.
    /// </summary>
    private readonly Action<string> _addLineToConnectionLog;

    /// <summary>
    /// Null while logged out or after a failed attempt; CreateSdaClientAndConnect creates it on
    /// demand and DisposeSdaClient clears it.
    /// </summary>
    private SdaClient _sdaClient;

    private string _userName;

    private ServiceDescription _selectedService;

    /// <summary>
    /// Non-null means connected; IsConnected and several other flags read only this field, and it
    /// stays set during an auto reconnect.
    /// </summary>
    private ServiceId _connectedService;

    /// <summary>
    /// True when the current connection came from quick connect; the reconnect callback uses it to
    /// choose which Connect overload to call.
    /// </summary>
    private bool _quickConnected;

    private ActiveConnection _activeConnection;

    private ServiceId _selectedQuickConnectId;

    private ICommand _doLoginCommand;

    private ICommand _doQuickConnectCommand;

    private ICommand _doConnect;

    private ICommand _doDisconnect;

    private ICommand _doDisconnectWithoutLogout;

    private ICommand _doLogoutCommand;

    private ICommand _doRefreshServices;

    /// <summary>
    /// Raw status text; the public getter shows a placeholder when this is empty, and the text
    /// color property also tests it.
    /// </summary>
    private string _activeConnectionText;

    /// <summary>
    /// 0 selects the portal (login) tab and 1 selects the quick connect tab; the value is stored in
    /// the user settings.
    /// </summary>
    private int _selectedTabIndex;

    /// <summary>
    /// Service id used only to tag the log messages written during connect attempts and errors.
    /// </summary>
    private ServiceId _currentEffectivelyVisibleServiceId;

    private Action<string> _passwordSetter;

    /// <summary>
    /// The most recently constructed instance; the static proxy list methods and the
    /// ActiveConnectionText setter send their change notifications to it.
    /// </summary>
    private static SdaConnectViewModel _current;

    /// <summary>
    /// Runs when the client reports a disconnect. The work is posted to the application dispatcher,
    /// so UI state and message boxes are touched on the UI thread.
    /// </summary>
    private void SdaClientOnOnDisconnectHandler(SdaClient.DisconnectReason disconnectReason)
    {
      Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(delegate
      {
        var text = string.Format(Properties.Resources.ConnectorDisconnectedDueTo, _connectedService, DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToShortTimeString(), disconnectReason.GetErrorTextForDisconnectReason());
        _addLineToConnectionLog.Invoke(text);
        if (_autoReconnect)
        {
          // Set before ActiveConnectionText because that setter raises the color notification, and
          // ActiveConnectionTextColor returns red only while this flag is true.
          _autoReconnectActive = true;
          ActiveConnectionText = text;
          Loggers.Connection.InfoFormat("starting reconnect timer on SdaDisconnect");
          // The first retry comes after 30 seconds and later ones every minute, until
          // StopAutoReconnect disposes the timer.
          var dueTime = TimeSpan.FromSeconds(30.0);
          var period = TimeSpan.FromMinutes(1.0);
          _reconnectTimer = new Timer(AutoReconnectCallback, null, dueTime, period);
          // Must run before DisposeSdaClient: the broken-connection marker is built from
          // _connectedService, which stays set, so IsConnected remains true while retries are
          // pending.
          SignalBrokenActiveConnection();
          // Clearing _sdaClient makes the next retry build a fresh client in
          // CreateSdaClientAndConnect.
          DisposeSdaClient();
          _addLineToConnectionLog.Invoke(Properties.Resources.StartingAutoReconnect);
        }
        else
        {
          // Without auto reconnect, the enforced disconnect tears everything down without asking
          // about open proxies.
          PerformDisconnect(true);
        }
      }));
    }

    /// <summary>
    /// Timer callback on a thread-pool thread. Dispatcher.Invoke runs the attempt synchronously on
    /// the UI thread, so the callback waits for it to finish.
    /// </summary>
    private void AutoReconnectCallback(object state)
    {
      if (_autoReconnectActive)
      {
        Application.Current.Dispatcher.Invoke(() =>
        {
          // A quick connect session reconnects by its stored id; a portal session reconnects to
          // the selected service with the user name and the current password. Message boxes are
          // off, so a failed attempt is only logged and the timer tries again a minute later.
          if (PerformConnectAndShowError(() => _quickConnected ? _sdaClient.Connect(_connectedService.ToString(), (uint)GlobalSettings.SdaTimeout.TotalMilliseconds) : _sdaClient.Connect(_selectedService.Info.ServiceId, _userName, PasswordRetriever(), (uint)GlobalSettings.SdaTimeout.TotalMilliseconds), "Reconnect", _quickConnected, false))
          {
            StopAutoReconnect();
            // On success the text and log are refreshed first; StopAutoReconnect has already
            // cleared the flag, so the color turns green.
            InitActiveConnection();
            SignalReconnectedActiveConnection();
          }
        });
      }
      else
      {
        StopAutoReconnect();
      }
    }

    /// <summary>
    /// Can be called repeatedly: it disposes the timer only if one exists and always clears the
    /// active flag.
    /// </summary>
    private void StopAutoReconnect()
    {
      if (_reconnectTimer != null)
      {
        _reconnectTimer.Dispose();
        _reconnectTimer = null;
      }

      _autoReconnectActive = false;
    }

    /// <summary>
    /// The designer and XAML need a parameterless constructor; it passes no log action.
    /// </summary>
    public SdaConnectViewModel()
      : this(null)
    {
    }

    /// <summary>
    /// Every service returned by the last login, unfiltered; AvailableServices is the filtered view
    /// of it.
    /// </summary>
    private List<ServiceDescription> _allServiceInfos = new List<ServiceDescription>();

    public SdaConnectViewModel(Action<string> addLineToConnectionLog)
    {
      _addLineToConnectionLog = addLineToConnectionLog;
      _current = this;
      // Reads the design-mode default so that the user settings are not loaded when a designer
      // hosts the view model.
      var designerIsHost = ((bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue);
      if (!designerIsHost)
      {
        UserName = UserSettings.Default.UserName;
        if (!string.IsNullOrEmpty(UserSettings.Default.QuickConnectId))
        {
          // A stored quick connect id that fails validation makes the constructor throw, instead
          // of being discarded.
          if (!ServiceId.IsValidId(UserSettings.Default.QuickConnectId))
          {
            throw new ArgumentException(string.Format(Properties.Resources.QuickConnectIdInvalid, UserSettings.Default.QuickConnectId));
          }

          QuickConnectId = new ServiceId(UserSettings.Default.QuickConnectId);
        }

        var recentlyUsedQcIdsString = UserSettings.Default.RecentlyUsedQcIds;
        if (!string.IsNullOrEmpty(recentlyUsedQcIdsString))
        {
          // The recent ids are stored as one comma-separated string. If any entry fails to parse,
          // both the list and the stored string are reset to empty.
          try
          {
            RecentlyUsedQcIds = new ObservableCollection<ServiceId>(
              from i in recentlyUsedQcIdsString.Split(',')
              select new ServiceId(i)
            );
          }
          catch (Exception)
          {
            RecentlyUsedQcIds = new ObservableCollection<ServiceId>();
            UserSettings.Default.RecentlyUsedQcIds = string.Empty;
          }
        }
        else
        {
          RecentlyUsedQcIds = new ObservableCollection<ServiceId>();
        }
      }

      ShowPortalOptions = UserSettings.Default.ConnectControlSelectedTabIndex == 0;
      _serviceOnlineOnly = UserSettings.Default.ShowOnlyActiveConnectors;
      _autoReconnect = UserSettings.Default.AutoReconnect;
      // Every command's can-execute predicate returns true; the checks are made inside the Perform
      // methods, which show a message box when they fail.
      _doLoginCommand = new CommandHandler(delegate { PerformLogin(); }, () => true, this, new[] { "IsLoginPossible", "IsConnected" });
      _doQuickConnectCommand = new CommandHandler(delegate { PerformQuickConnect(); }, () => true, this, new[] { "IsQuickConnectPossible" });
      _doConnect = new CommandHandler(delegate { PerformConnect(false); }, () => true, this, new[] { "IsConnectPossible" });
      _doDisconnect = new CommandHandler(delegate { PerformDisconnect(false); }, () => true, this, new[] { "IsConnected" });
      // Disconnects with confirmation and then logs in again to reload the service list; the login
      // is skipped if the user declined and the connection is still open.
      _doDisconnectWithoutLogout = new CommandHandler(delegate
      {
        PerformDisconnect();
        if (!IsConnected)
        {
          PerformLogin();
        }
      }, () => true, this, new[] { "IsConnected" });
      _doLogoutCommand = new CommandHandler(delegate { PerformLogout(); }, () => true, this, new[] { "IsLogoutPossible" });
      _doRefreshServices = new CommandHandler(delegate { RefreshServices(); }, () => true, this, new string[0]);
      AvailableServices = new ObservableCollection<ServiceDescription>();
    }

    /// <summary>
    /// Tab 0 is the portal view and tab 1 the quick connect view. The two properties are
    /// complementary, and each setter persists the index and notifies both.
    /// </summary>
    public bool ShowPortalOptions
    {
      get { return _selectedTabIndex == 0; }
      set
      {
        _selectedTabIndex = value ? 0 : 1;
        UserSettings.Default.ConnectControlSelectedTabIndex = _selectedTabIndex;
        OnPropertyChanged("ShowPortalOptions");
        OnPropertyChanged("ShowQcOptions");
        UpdateEffecivelyVisibleServiceId();
      }
    }

    public bool ShowQcOptions
    {
      get { return !ShowPortalOptions; }
      set
      {
        _selectedTabIndex = value ? 1 : 0;
        UserSettings.Default.ConnectControlSelectedTabIndex = _selectedTabIndex;
        OnPropertyChanged("ShowQcOptions");
        OnPropertyChanged("ShowPortalOptions");
        UpdateEffecivelyVisibleServiceId();
      }
    }

    /// <summary>
    /// Picks the id of the service on the visible tab: the selected portal service, or the quick
    /// connect id.
    /// </summary>
    private void UpdateEffecivelyVisibleServiceId()
    {
      if (ShowPortalOptions)
      {
        CurrentEffectivelyVisibleServiceId = (_selectedService != null) ? _selectedService.Id : null;
      }
      else
      {
        CurrentEffectivelyVisibleServiceId = _selectedQuickConnectId;
      }
    }

    public ICommand DoLogin
    {
      get { return _doLoginCommand; }
    }

    public ICommand DoLogout
    {
      get { return _doLogoutCommand; }
    }

    public ICommand DoConnect
    {
      get { return _doConnect; }
    }

    public ICommand DoQuickConnect
    {
      get { return _doQuickConnectCommand; }
    }

    public ICommand DoDisconnect
    {
      get { return _doDisconnect; }
    }

    public ICommand DoDisconnectWithoutLogout
    {
      get { return _doDisconnectWithoutLogout; }
    }

    public ICommand DoRefreshServices
    {
      get { return _doRefreshServices; }
    }

    private Timer _reconnectTimer;

    /// <summary>
    /// True only when a service is selected and there is no connection, so the selection can't
    /// change while a connection is open.
    /// </summary>
    public bool IsServiceAvailableAndSelectionChangeable
    {
      get { return _selectedService != null && !IsConnected; }
    }

    public bool IsConnectVisible
    {
      get { return (!IsConnected) && IsLogoutPossible; }
    }

    public bool IsDisconnectVisible
    {
      get { return IsConnected; }
    }

    public bool IsLoginPossible
    {
      get { return true; }
    }

    public bool IsLoginVisible
    {
      get { return _sdaClient == null; }
    }

    public bool IsQuickConnected
    {
      get { return IsConnected && _quickConnected; }
    }

    /// <summary>
    /// A login client exists and the connection is not a quick connect one; quick connect sessions
    /// have no logout.
    /// </summary>
    public bool IsLogoutPossible
    {
      get { return _sdaClient != null && !IsQuickConnected; }
    }

    public bool IsFilterVisible
    {
      get { return IsLogoutPossible && !IsConnected; }
    }

    public bool IsRefreshPossible
    {
      get { return _sdaClient != null && !IsQuickConnected && !IsConnected; }
    }

    /// <summary>
    /// Depends only on _connectedService and stays true during an auto reconnect even though
    /// _sdaClient is null then.
    /// </summary>
    public bool IsConnected
    {
      get { return _connectedService != null; }
    }

    public bool IsConnectPossible
    {
      get { return true; }
    }

    public bool IsQuickConnectPossible
    {
      get { return _selectedQuickConnectId != null && !IsConnected; }
    }

    public ActiveConnection ActiveConnection
    {
      get { return _activeConnection; }
    }

    public ObservableCollection<ServiceDescription> AvailableServices { get; private set; }

    private string _serviceFilter;

    public string ServiceFilter
    {
      get { return _serviceFilter; }
      set
      {
        if (value != _serviceFilter)
        {
          _serviceFilter = value;
          ApplyFilter();
        }
      }
    }

    private bool _serviceOnlineOnly;

    public bool ServiceOnlineOnly
    {
      get { return _serviceOnlineOnly; }
      set
      {
        _serviceOnlineOnly = value;
        UserSettings.Default.ShowOnlyActiveConnectors = _serviceOnlineOnly;
        ApplyFilter();
      }
    }

    private bool _autoReconnect;

    public bool AutoReconnect
    {
      get { return _autoReconnect; }
      set
      {
        _autoReconnect = value;
        UserSettings.Default.AutoReconnect = _autoReconnect;
      }
    }

    private bool _autoReconnectActive;

    /// <summary>
    /// Matches each service as a case-insensitive substring of its ToString text, then keeps only
    /// online services if that option is set. AvailableServices is updated by removing and adding
    /// the differences rather than being rebuilt. For example, with services "Home A" and "Office
    /// B" and filter "home", only "Office B" is removed; if it was selected, "Home A" becomes the
    /// selection.
    /// </summary>
    private void ApplyFilter()
    {
      var matching = (string.IsNullOrEmpty(_serviceFilter)
        ? _allServiceInfos
        : _allServiceInfos.Where(s => s.ToString().ToLower().Contains(_serviceFilter.ToLower())).ToList());
      if (_serviceOnlineOnly)
      {
        matching = matching.Where(s => s.Info.IsOnline).ToList();
      }

      var toBeRemovedFromAvailableServices = AvailableServices.Where(s => !matching.Contains(s)).ToList();
      var toBeAddedToAvailableServices = matching.Where(s => !AvailableServices.Contains(s)).ToList();
      toBeRemovedFromAvailableServices.ForEach(s => AvailableServices.Remove(s));
      toBeAddedToAvailableServices.ForEach(AvailableServices.Add);
      // When nothing matches, the previous selection is kept even though it is no longer in the
      // list.
      if (AvailableServices.Count > 0 && !AvailableServices.Contains(SelectedService))
      {
        SelectedService = AvailableServices[0];
      }

      OnPropertyChanged("ServiceFilter");
      OnPropertyChanged("ServiceOnlineOnly");
      OnPropertyChanged("AvailableServices");
    }

    public ServiceDescription SelectedService
    {
      get { return _selectedService; }
      set
      {
        _selectedService = value;
        OnPropertyChanged("SelectedService");
        OnPropertyChanged("IsConnectPossible");
        OnPropertyChanged("IsServiceAvailableAndSelectionChangeable");
        // Points the logged service id at the new selection whichever tab is shown.
        CurrentEffectivelyVisibleServiceId = (_selectedService != null) ? _selectedService.Id : null;
      }
    }

    public string UserName
    {
      get { return _userName; }
      set
      {
        _userName = value;
        OnPropertyChanged("UserName");
        OnPropertyChanged("IsLoginPossible");
      }
    }

    public ServiceId QuickConnectId
    {
      get { return _selectedQuickConnectId; }
      set
      {
        // Clearing a previously set id also removes it from the recent list and persists that
        // removal.
        if ((value == null) && (_selectedQuickConnectId != null))
        {
          RemoveFromRecentlyUsedQcIds(_selectedQuickConnectId);
        }

        _selectedQuickConnectId = value;
        OnPropertyChanged("QuickConnectId");
        OnPropertyChanged("IsQuickConnectPossible");
        CurrentEffectivelyVisibleServiceId = _selectedQuickConnectId;
      }
    }

    private void RemoveFromRecentlyUsedQcIds(ServiceId quickConnectId)
    {
      if (RecentlyUsedQcIds.Contains(quickConnectId))
      {
        RecentlyUsedQcIds.Remove(quickConnectId);
        // Stored in the same comma-separated form that the constructor parses.
        UserSettings.Default.RecentlyUsedQcIds = string.Join(",", RecentlyUsedQcIds.Select(i => i.ToString()));
      }
    }

    public ObservableCollection<ServiceId> RecentlyUsedQcIds { get; set; }

    public string ActiveConnectionText
    {
      get
      {
        return string.IsNullOrEmpty(_activeConnectionText)
          ? string.Format("- {0} -", Properties.Resources.None)
          : _activeConnectionText;
      }
      private set
      {
        _activeConnectionText = value;
        OnPropertyChanged("ActiveConnectionText");
        // These dependent notifications go to _current, the most recently constructed instance.
        _current.OnPropertyChanged("ActiveConnectionTextWithSummary");
        _current.OnPropertyChanged("ActiveConnectionTextDetails");
        _current.OnPropertyChanged("ActiveConnectionTextColor");
      }
    }

    /// <summary>
    /// Status text plus one line summing up open proxies per type. The lock is needed because the
    /// list is static and changed by the static methods. With no proxies it adds an empty line, so
    /// the text is two lines either way.
    /// </summary>
    public string ActiveConnectionTextWithSummary
    {
      get
      {
        var text = new StringBuilder(ActiveConnectionText);
        lock (_lock)
        {
          if (_openProxyInfoList.Count > 0)
          {
            text.AppendLine();
            text.Append(" - ");
            foreach (var typeGroup in _openProxyInfoList.GroupBy(i => i.Type))
            {
              text.AppendFormat(Properties.Resources.XActiveConnectionsOfTypeY, typeGroup.Count(), typeGroup.First().Type);
            }
          }
          else
          {
            text.AppendLine();
          }
        }

        return text.ToString();
      }
    }

    /// <summary>
    /// Status line followed by one line per open proxy, with proxies of the same type grouped
    /// together.
    /// </summary>
    public string ActiveConnectionTextDetails
    {
      get
      {
        var text = new StringBuilder();
        text.AppendLine(ActiveConnectionText);
        lock (_lock)
        {
          if (_openProxyInfoList.Count > 0)
          {
            foreach (var typeGroup in _openProxyInfoList.GroupBy(i => i.Type))
            {
              foreach (var info in typeGroup)
              {
                text.AppendLine(string.Format("{0} - {1}", info.Type, info.Details));
              }
            }
          }
        }

        return text.ToString();
      }
    }

    /// <summary>
    /// Set by the view; it is called at each login and connect, so the password is read fresh from
    /// the view every time.
    /// </summary>
    public Func<string> PasswordRetriever
    {
      private get;
      set;
    }

    /// <summary>
    /// When set and password saving is on, it immediately pushes the stored password into the view.
    /// </summary>
    public Action<string> PasswordSetter
    {
      private get { return _passwordSetter; }
      set
      {
        _passwordSetter = value;
        if (UserSettings.Default.SavePasswordOfLastUser && _passwordSetter != null)
        {
          _passwordSetter(UserSettings.ReadPassword());
        }
      }
    }

    /// <summary>
    /// Checks in order that the user name is non-empty and contains '@', that no client exists, and
    /// that no connection is open; the first failed check shows a message and stops. Then it
    /// fetches the service list through a new client.
    /// </summary>
    public void PerformLogin()
    {
      if (string.IsNullOrEmpty(_userName))
      {
        MessageBox.Show(Properties.Resources.UserNameMustNotBeEmpty,
          Properties.Resources.ProductName);
        return;
      }

      if (!_userName.Contains("@"))
      {
        MessageBox.Show(Properties.Resources.UserNameMustBeEMailAddress,
          Properties.Resources.ProductName);
        return;
      }

      if (_sdaClient != null)
      {
        MessageBox.Show(Properties.Resources.SdaClientAlreadyCreated,
          Properties.Resources.ProductName);
        return;
      }

      if (IsConnected)
      {
        MessageBox.Show(Properties.Resources.ConnectionAlreadyEstablishedNoLoginPossible,
          Properties.Resources.ProductName);
        return;
      }

      AvailableServices.Clear();
      _allServiceInfos.Clear();
      List<ServiceInfo> serviceInfoList = null;
      // serviceInfoList is assigned through the out parameter inside the lambda, and it is used
      // only when the call returned Ok.
      if (PerformConnectAndShowError(() =>
        _sdaClient.GetUserServiceList(UserName, PasswordRetriever(), (uint)GlobalSettings.SdaTimeout.TotalMilliseconds, out serviceInfoList), "Login"))
      {
        UserSettings.Default.UserName = _userName;
        // The password is saved or cleared only after a successful login, following the current
        // setting.
        if (UserSettings.Default.SavePasswordOfLastUser)
        {
          UserSettings.SavePassword(PasswordRetriever());
        }
        else
        {
          UserSettings.ClearSavedPassword();
        }

        if (serviceInfoList == null)
        {
          serviceInfoList = new List<ServiceInfo>();
        }

        // Every service is first added to AvailableServices; the ApplyFilter call below then
        // removes those that do not match the current filter.
        serviceInfoList.Select(i => new ServiceDescription(i)).ToList().ForEach(s => _allServiceInfos.Add(s));
        _allServiceInfos.ForEach(AvailableServices.Add);
        var settings = UsernameSettings.Settings.GetSettings(_userName);
        if (AvailableServices.Count > 0)
        {
          // Reselects the service last used by this user if it is still listed, otherwise the
          // first entry.
          if (settings != null
              && settings.LastUsedId != null
              && AvailableServices.FirstOrDefault(s => s.Id.Id == settings.LastUsedId.Id) != null)
          {
            SelectedService = AvailableServices.First(s => s.Id.Id == settings.LastUsedId.Id);
          }
          else
          {
            SelectedService = AvailableServices[0];
          }

          ApplyFilter();
        }
      }

      // Runs on failure too: the failed attempt has disposed the client, so the login controls
      // become visible again.
      UpdateConnectionRelatedProperties();
    }

    /// <summary>
    /// Stores the current selection as this user's last used id, so that the fresh login below
    /// selects it again.
    /// </summary>
    private void RefreshServices()
    {
      if (SelectedService != null)
      {
        UsernameSettings.Settings[_userName].LastUsedId = new ServiceId(SelectedService.Id.Id);
      }

      PerformLogout();
      PerformLogin();
    }

    public ServiceId CurrentEffectivelyVisibleServiceId
    {
      get { return _currentEffectivelyVisibleServiceId; }
      private set
      {
        _currentEffectivelyVisibleServiceId = value;
        OnPropertyChanged("CurrentEffectivelyVisibleServiceId");
      }
    }

    /// <summary>
    /// Re-announces every flag derived from the client and connection fields; it is called after
    /// each change to them.
    /// </summary>
    private void UpdateConnectionRelatedProperties()
    {
      OnPropertyChanged("IsLoginPossible");
      OnPropertyChanged("IsLogoutPossible");
      OnPropertyChanged("IsFilterVisible");
      OnPropertyChanged("IsRefreshPossible");
      OnPropertyChanged("IsLoginVisible");
      OnPropertyChanged("IsLogoutVisible");
      OnPropertyChanged("IsConnectVisible");
      OnPropertyChanged("IsDisconnectVisible");
      OnPropertyChanged("IsAccessTypeSwitchable");
      OnPropertyChanged("ActiveConnection");
      OnPropertyChanged("ConnectedWindowTitleSuffix");
      OnPropertyChanged("IsQuickConnected");
      OnPropertyChanged("IsNotQuickConnected");
      OnPropertyChanged("IsServiceAvailableAndSelectionChangeable");
    }

    public bool IsAccessTypeSwitchable
    {
      // Switching between portal and quick connect is allowed only with no connection and no
      // logged-in client.
      get { return !IsConnected && !IsLogoutPossible; }
    }

    /// <summary>
    /// Black when there is no status text, red while an auto reconnect is pending, and green
    /// otherwise.
    /// </summary>
    public Brush ActiveConnectionTextColor
    {
      get
      {
        if (!string.IsNullOrEmpty(_activeConnectionText))
        {
          if (!_autoReconnectActive)
          {
            return Brushes.ForestGreen;
          }

          return Brushes.Red;
        }

        return Brushes.Black;
      }
    }

    public string ConnectedWindowTitleSuffix
    {
      get
      {
        if (IsConnected)
        {
          return string.Format(Properties.Resources.ConnectedWindowTitleSuffix, _connectedService);
        }

        return string.Empty;
      }
    }

    public bool IsNotQuickConnected
    {
      get { return !IsQuickConnected; }
    }

    public bool IsConnectionActive
    {
      get { return _openProxyInfoList.Count > 0; }
    }

    /// <summary>
    /// Asks for confirmation only when a connection is open, then disconnects enforced so the proxy
    /// prompt is not shown a second time.
    /// </summary>
    private void PerformLogout()
    {
      if (IsConnected
          && MessageBox.Show(Properties.Resources.AskLogoutClosesCurrentConnection,
            Properties.Resources.ProductName, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
      {
        return;
      }

      PerformDisconnect(true);
    }

    private void PerformConnect(bool isAutoReconnect)
    {
      if (_selectedService == null)
      {
        MessageBox.Show(Properties.Resources.SelectSdaConnectorForConnect,
          Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Hand);
        return;
      }

      if (!_selectedService.Info.IsOnline)
      {
        MessageBox.Show(Properties.Resources.SdaConnectorOffline,
          Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // During an auto reconnect an existing connection just ends the retries; a manual connect
      // warns the user instead.
      if (IsConnected)
      {
        if (isAutoReconnect)
        {
          StopAutoReconnect();
          return;
        }

        MessageBox.Show(Properties.Resources.ConnectionToSdaConnectorAlreadyOpen,
          Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // The reconnect branch stops the retries on success but does not set the connected service.
      if (isAutoReconnect)
      {
        if (PerformConnectAndShowError(() => _sdaClient.Connect(_selectedService.Info.ServiceId, _userName, PasswordRetriever(), (uint)GlobalSettings.SdaTimeout.TotalMilliseconds), "Reconnect", false, false))
        {
          StopAutoReconnect();
        }
      }
      else if (PerformConnectAndShowError(() => _sdaClient.Connect(_selectedService.Info.ServiceId, _userName, PasswordRetriever(), (uint)GlobalSettings.SdaTimeout.TotalMilliseconds), "Connect"))
      {
        // On a manual connect, the service becomes the connected one and is saved to disk as this
        // user's last used id.
        SetConnectedService(new ServiceId(_selectedService.Info.ServiceId, true));
        UsernameSettings.Settings[_userName].LastUsedId = new ServiceId(SelectedService.Info.ServiceId);
        UsernameSettings.Save();
      }
    }

    /// <summary>
    /// Stops any pending auto reconnect first, so a retry can't fire during the teardown. Unless
    /// enforce is set, open proxies make it ask the user, and declining keeps the connection and
    /// the client.
    /// </summary>
    internal void PerformDisconnect(bool enforce = false)
    {
      StopAutoReconnect();
      if (!enforce && _openProxyInfoList.Count > 0)
      {
        if (MessageBox.Show(Properties.Resources.AskToShutdownActiveConnectionsOnDisconnect,
            Properties.Resources.ProductName, MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
          return;
        }
      }

      using (MouseService.GetWaitCursor())
      {
        // Clearing the connected service writes the closed line to the log; passing null to
        // RemoveOpenedProxy then drops every proxy entry.
        SetConnectedService();
        RemoveOpenedProxy(null);
        OnPropertyChanged("ActiveConnection");
        AvailableServices.Clear();
        _allServiceInfos.Clear();
        if (_sdaClient != null)
        {
          DisposeSdaClient();
        }

        UpdateConnectionRelatedProperties();
      }
    }

    /// <summary>
    /// Called with no arguments, it records the disconnected state. A non-null id requires a live
    /// _sdaClient, because InitActiveConnection reads it.
    /// </summary>
    private void SetConnectedService(ServiceId id = null, bool isQuickConnect = false)
    {
      _connectedService = id;
      _quickConnected = isQuickConnect;
      OnPropertyChanged("IsConnected");
      OnPropertyChanged("IsFilterVisible");
      OnPropertyChanged("IsQuickConnectPossible");
      OnPropertyChanged("IsConnectPossible");
      if (_connectedService != null)
      {
        InitActiveConnection();
      }
      else if (_activeConnection != null)
      {
        _addLineToConnectionLog.Invoke(string.Format(Properties.Resources.ConnectionClosedUsingService, _activeConnection.DisguisedServiceId));
        ActiveConnectionText = string.Empty;
        _activeConnection = null;
      }

      UpdateConnectionRelatedProperties();
    }

    /// <summary>
    /// Builds the connection marker from the service id alone, since the client is disposed right
    /// after this call.
    /// </summary>
    private void SignalBrokenActiveConnection()
    {
      _activeConnection = new ActiveConnection(_connectedService);
      UpdateConnectionRelatedProperties();
    }

    private void SignalReconnectedActiveConnection()
    {
      _activeConnection = new ActiveConnection(_sdaClient);
      UpdateConnectionRelatedProperties();
    }

    /// <summary>
    /// Needs a connected _sdaClient. It composes the status from the current date and time, the
    /// local LAN address, the remote IP and the service version; the technical log gets the
    /// disguised service id.
    /// </summary>
    private void InitActiveConnection()
    {
      _activeConnection = new ActiveConnection(_sdaClient);
      ActiveConnectionText = string.Format(
        Properties.Resources.ConnectionEstablishedSinceViaIpToIp,
        DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), LocalIpAddressHelper.GetLanIpAddress(), _activeConnection.RemoteIp, _sdaClient.ServiceVersion);
      _addLineToConnectionLog.Invoke(_activeConnectionText);
      Loggers.Connection.InfoFormat("{0} with v={1} cap={2} connected via hub v={3}", _activeConnection.DisguisedServiceId, _sdaClient.ServiceVersion, string.Join(", ", _sdaClient.ServiceCapabilities), _sdaClient.HubVersion);
    }

    public void PerformQuickConnect()
    {
      if (QuickConnectId == null)
      {
        MessageBox.Show(Properties.Resources.MsgYouHaveToEnterAValidConnectorId,
          Properties.Resources.ProductName, MessageBoxButton.OK, MessageBoxImage.Exclamation);
        return;
      }

      // On success, quick connect marks the connection as quick-connected and stores the id as the
      // default.
      if (PerformConnectAndShowError(() => _sdaClient.Connect(QuickConnectId.ToString(), (uint)GlobalSettings.SdaTimeout.TotalMilliseconds), "Quick Connect", true))
      {
        SetConnectedService(QuickConnectId, true);
        UserSettings.Default.QuickConnectId = QuickConnectId.ToString();
        // Only new ids are added and existing ones keep their place. New ids go to the front and
        // the list is capped at 10: with 10 entries, a new id makes 11, and the oldest, last one
        // is dropped.
        if (!RecentlyUsedQcIds.Contains(_connectedService))
        {
          RecentlyUsedQcIds.Insert(0, _connectedService);
          if (RecentlyUsedQcIds.Count > 10)
          {
            RecentlyUsedQcIds.RemoveAt(RecentlyUsedQcIds.Count - 1);
          }

          UserSettings.Default.RecentlyUsedQcIds = string.Join(",", RecentlyUsedQcIds.Select(i => i.ToString()));
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      // Copying the delegate to a local means a handler removed between the null check and the
      // call can't cause a null invocation.
      var handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Reads the client configuration file from the folder of the executing assembly; a build flag
    /// chooses the file name. Any I/O error surfaces inside PerformConnectAndShowError's try block.
    /// </summary>
    private string ReadSdaConfig()
    {
      return File.ReadAllText(
        Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
          (SdaExtensionUtils.IsSelsatiaVersion ? "S1Client.conf" : "SdaClient.conf")));
    }

    /// <summary>
    /// Runs one client operation and returns true only for ConnectResult.Ok. The result starts as
    /// GeneralError, so a thrown exception also counts as a failure. Every failure is logged, shown
    /// unless showMessageBoxes is false, and ends with the client disposed, so the next attempt
    /// starts from a fresh client.
    /// </summary>
    private bool PerformConnectAndShowError(Func<SdaClient.ConnectResult> action, string captionForError, bool qcUsed = false, bool showMessageBoxes = true)
    {
      var connectResult = SdaClient.ConnectResult.GeneralError;
      try
      {
        connectResult = CreateSdaClientAndConnect(action, captionForError);
        if (connectResult != SdaClient.ConnectResult.Ok)
        {
          LogSdaClientConnectError(captionForError, connectResult);

          if (showMessageBoxes)
          {
            MessageBox.Show(connectResult.GetErrorTextForConnectResult(qcUsed), captionForError,
              MessageBoxButton.OK, MessageBoxImage.Hand);
          }
        }
      }
      catch (Exception exception)
      {
        LogSdaClientConnectException(captionForError, exception);
        if (showMessageBoxes)
        {
          MessageBox.Show(string.Format(Properties.Resources.LoginExceptionError, exception.Message),
            captionForError, MessageBoxButton.OK, MessageBoxImage.Hand);
        }
      }

      if (connectResult != SdaClient.ConnectResult.Ok && _sdaClient != null)
      {
        using (MouseService.GetWaitCursor())
        {
          DisposeSdaClient();
        }
      }

      return connectResult == SdaClient.ConnectResult.Ok;
    }

    /// <summary>
    /// The format arguments are caption, user, message and disguised service id, and the service
    /// appears as placeholder {3}.
    /// </summary>
    private void LogSdaClientConnectException(string captionForError, Exception ex)
    {
      Loggers.Connection.ErrorFormat("exception in context {0} with service {3}, user {1}: {2}", captionForError, _userName, ex.Message, _currentEffectivelyVisibleServiceId == null ? string.Empty : SdaClient.DisguiseServiceId(_currentEffectivelyVisibleServiceId.ToString()));
    }

    private void LogSdaClientConnectError(string captionForError, SdaClient.ConnectResult connectResult)
    {
      Loggers.Connection.ErrorFormat("error in context {0} with service {3}, user {1}: {2}", captionForError, _userName, connectResult, _currentEffectivelyVisibleServiceId == null ? string.Empty : SdaClient.DisguiseServiceId(_currentEffectivelyVisibleServiceId.ToString()));
    }

    /// <summary>
    /// Creates the client on first use with the configuration text and an application id, applies
    /// the extended-logging setting, and subscribes the disconnect handler. Then it times the
    /// operation and logs the duration with the disguised service id.
    /// </summary>
    private SdaClient.ConnectResult CreateSdaClientAndConnect(Func<SdaClient.ConnectResult> action, string captionForError)
    {
      SdaClient.ConnectResult connectResult;
      using (MouseService.GetWaitCursor())
      {
        if (_sdaClient == null)
        {
          _sdaClient = new SdaClient(ReadSdaConfig(), SdaExtensionUtils.IsSelsatiaVersion ? "de.selsatia.S1WindowsClient" : "de.ise.SdaWindowsClient");
          SdaClient.SetExtendedLogging(UserSettings.Default.ExtendedLogging);
          SdaClient.LogProcessInfo();
          _sdaClient.OnDisconnectHandler += SdaClientOnOnDisconnectHandler;
        }

        Stopwatch timer = new Stopwatch();
        timer.Start();
        connectResult = action.Invoke();
        timer.Stop();
        Loggers.Connection.InfoFormat("Server connect to {3} in context {0} took {1} ms with result {2}", captionForError, timer.ElapsedMilliseconds, connectResult, _currentEffectivelyVisibleServiceId == null ? string.Empty : SdaClient.DisguiseServiceId(_currentEffectivelyVisibleServiceId.ToString()));
      }

      return connectResult;
    }

    /// <summary>
    /// Unsubscribes first, so this view model no longer handles disconnects from this client. The
    /// field is cleared before Dispose, so it never refers to a disposed client.
    /// </summary>
    private void DisposeSdaClient()
    {
      if (_sdaClient == null)
      {
        return;
      }

      _sdaClient.OnDisconnectHandler -= SdaClientOnOnDisconnectHandler;
      var tempSdaClient = _sdaClient;
      _sdaClient = null;
      tempSdaClient.Dispose();
    }

    /// <summary>
    /// Tears everything down with an enforced disconnect, without asking the user.
    /// </summary>
    public void Dispose()
    {
      PerformDisconnect(true);
    }

    /// <summary>
    /// Static, so it is shared by all instances; every read and write that enumerates or changes it
    /// takes _lock.
    /// </summary>
    private static List<ProxyConnectionInfo> _openProxyInfoList = new List<ProxyConnectionInfo>();

    private static object _lock = new object();

    /// <summary>
    /// Id is used for removal, Type for grouping in the status texts, and Details for the detail
    /// lines.
    /// </summary>
    internal struct ProxyConnectionInfo
    {
      public string Id;

      public string Type;

      public string Details;
    }

    internal static void AddOpenedConnection(ProxyConnectionInfo info)
    {
      lock (_lock)
      {
        _openProxyInfoList.Add(info);
      }

      // Notifications are raised after the lock is released, and only the most recently
      // constructed instance gets them.
      if (_current != null)
      {
        _current.OnPropertyChanged("ActiveConnectionTextWithSummary");
        _current.OnPropertyChanged("ActiveConnectionTextDetails");
        _current.OnPropertyChanged("IsConnectionActive");
      }
    }

    internal static void RemoveOpenedProxy(string id)
    {
      lock (_lock)
      {
        // A null id removes every entry; otherwise every entry with that Id is removed, duplicates
        // included.
        _openProxyInfoList.RemoveAll(i => i.Id == id || id == null);
      }

      if (_current != null)
      {
        _current.OnPropertyChanged("ActiveConnectionTextWithSummary");
        _current.OnPropertyChanged("ActiveConnectionTextDetails");
        _current.OnPropertyChanged("IsConnectionActive");
      }
    }

    public void OpenConnectorWebPage()
    {
      if (ActiveConnection != null && ActiveConnection.Client != null)
      {
        Process.Start(string.Format("https://{0}-h-{1}.httpaccess.net", ActiveConnection.RemoteIp.ToString().Replace('.', '-'), ActiveConnection.Client.ServiceId.Substring(0, 10).ToLower()));
      }
    }
  }
}
