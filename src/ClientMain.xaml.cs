using System;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using LibSdaClient;
using SdaClientProtocolProxies;

namespace SdaWindowsClient
{
    /// <summary>
    /// Interaction logic for ClientMain.xaml
    /// </summary>
    public partial class ClientMain
    {
        public ClientMain()
        {
            InitializeComponent();

            // Only the Selsatia edition replaces the window icon. This relies on IsSelsatiaVersion
            // being set in App.OnStartup before this window is built.
            if (SdaExtensionUtils.IsSelsatiaVersion)
            {
                Uri uri = new Uri("pack://application:,,,/remoteaccess_selsatia_icon.ico");
                using (var iconSource = System.Windows.Application.GetResourceStream(uri).Stream)
                {
                    this.Icon = BitmapFrame.Create(iconSource);
                }
            }

            // Hands the connection logger to the shared settings so both share one log
            // destination.
            GlobalSettings.Logger = Loggers.Connection;
        }

        void SdaConnectControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The password stays in the PasswordBox; the view model reads and fills it through these.
            var connectViewModel = (ViewModels.SdaConnectViewModel)SdaConnectControl.DataContext;
            connectViewModel.PasswordRetriever = () => passwordBox.Password;
            connectViewModel.PasswordSetter = password => passwordBox.Password = password;
        }

        void OpenConnectorWebPage_Click(object sender, RoutedEventArgs e)
        {
            ((ViewModels.SdaConnectViewModel)SdaConnectControl.DataContext).OpenConnectorWebPage();
        }
    }
}
