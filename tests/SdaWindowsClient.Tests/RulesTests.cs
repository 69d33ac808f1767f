/*
 * Checks three helpers of the client: the error texts chosen for disconnect reasons and connect
 * results, when CommandHandler raises CanExecuteChanged and runs its action, and how EtsHelper
 * reads the ETS5 project connection flag. The class implements INotifyPropertyChanged so that it
 * can be the source a CommandHandler listens to. The test raises the change events itself.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using LibSdaClient;
using SdaWindowsClient.Properties;
using SdaWindowsClient.ViewModels;
using Xunit;

namespace SdaWindowsClient.Tests
{
    public class RulesTests : INotifyPropertyChanged
    {
        public RulesTests()
        {
            TestFolders.Use();
        }

        /// <summary>
        /// The test calls this event directly, which works only after the CommandHandler built with
        /// this class as its source has subscribed to it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        [Fact]
        public void ErrorTextsFollowTheReasonAndTheResult()
        {
            // Each reason is paired with the text it must give. The value cast from 99 has no pair
            // above and must fall back to the UnexpectedError text.
            var disconnectTexts = new Dictionary<SdaClient.DisconnectReason, string>
            {
                { SdaClient.DisconnectReason.ClientProtocolError, Resources.ClientProtocolError },
                { SdaClient.DisconnectReason.ClientTcpFailure, Resources.ClientTcpFailure },
                { SdaClient.DisconnectReason.ClientKeepaliveTimeout, Resources.ClientKeepAliveTimeout },
                { SdaClient.DisconnectReason.ClientNormalClose, Resources.ClientNormalClose },
                { SdaClient.DisconnectReason.SdaProtocolError, Resources.SdaProtocolError },
                { SdaClient.DisconnectReason.SdaDeviceTcpFailure, Resources.SdaDeviceTcpFailure },
                { SdaClient.DisconnectReason.ServiceKeepaliveTimeout, Resources.ServiceKeepAliveTimeout },
                { SdaClient.DisconnectReason.SdaNormalClose, Resources.ServiceNormalClose },
                { SdaClient.DisconnectReason.LicenseExpired, Resources.LicenseIsExpired },
                { (SdaClient.DisconnectReason)99, Resources.UnexpectedError },
            };
            foreach (var pair in disconnectTexts)
            {
                // An empty resource is rejected first, or two missing texts could compare equal
                // and pass.
                Assert.False(string.IsNullOrEmpty(pair.Value));
                Assert.Equal(pair.Value, pair.Key.GetErrorTextForDisconnectReason());
            }

            // GeneralError must give its own name rather than a resource text.
            var connectTexts = new Dictionary<SdaClient.ConnectResult, string>
            {
                { SdaClient.ConnectResult.Timeout, Resources.ConnectTimeout },
                { SdaClient.ConnectResult.TcpError, Resources.SdaServiceNotConnected },
                { SdaClient.ConnectResult.WebserverConnectionError, Resources.WebserverConnectionError },
                { SdaClient.ConnectResult.AuthenticationError, Resources.AuthenticationFailed },
                { SdaClient.ConnectResult.UnknownServiceId, Resources.UnknownServiceId },
                { SdaClient.ConnectResult.AccessGroupDisabled, Resources.AccessGroupDisabled },
                { SdaClient.ConnectResult.RequestedServiceNotEnabled, Resources.SdaAuthenticationRequired },
                { SdaClient.ConnectResult.Locked, Resources.LockedError },
                { SdaClient.ConnectResult.GeneralError, "GeneralError" },
            };
            foreach (var pair in connectTexts)
            {
                Assert.False(string.IsNullOrEmpty(pair.Value));
                Assert.Equal(pair.Value, pair.Key.GetErrorTextForConnectResult(true));
            }
        }

        [Fact]
        public void CommandsRefreshForListedPropertiesAndRunTheirAction()
        {
            bool canExecute = false;
            int runs = 0, changes = 0;
            // The name list decides which change events of the source make the command raise
            // CanExecuteChanged.
            var command = new CommandHandler(() => runs++, () => canExecute, this, new[] { "IsPossible" });
            command.CanExecuteChanged += (sender, args) => changes++;

            // A property that is not in the list must raise nothing.
            PropertyChanged(this, new PropertyChangedEventArgs("Other"));
            Assert.Equal(0, changes);
            PropertyChanged(this, new PropertyChangedEventArgs("IsPossible"));
            Assert.Equal(1, changes);
            // CanExecute asks the delegate each time it is called, so changing canExecute changes
            // the answer without another event.
            Assert.False(command.CanExecute(null));
            canExecute = true;
            Assert.True(command.CanExecute(null));
            // The parameterless action drops the argument, and it runs once.
            command.Execute("ignored");
            Assert.Equal(1, runs);

            // built as the TCP row commands are: no source to listen to
            new CommandHandler(() => runs++, () => true).Execute(null);
            // With no source and no name list, Execute still runs the action.
            Assert.Equal(2, runs);

            object received = null;
            // The one-argument form passes the command parameter to the action and sets no
            // condition, so CanExecute is true even for null.
            var withParameter = new CommandHandler(parameter => received = parameter);
            Assert.True(withParameter.CanExecute(null));
            withParameter.Execute("copied text");
            Assert.Equal("copied text", received);
        }

        [Fact]
        public void EtsHelperReadsTheEts5ProjectConnectionFlag()
        {
            // LocalApplicationData points at a new temp folder, so at first this file does not
            // exist and the flag must read false.
            string file = Path.Combine(TestFolders.LocalAppData, "KNX", "ETS5", "user.settings");
            Assert.False(new EtsHelper().IsProjectConnectionEnabledForEts5);

            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, "<Settings><UseProjectDefaultConnection>True</UseProjectDefaultConnection></Settings>");
            // A new EtsHelper is made for each check, so a value read by an earlier instance plays
            // no part.
            Assert.True(new EtsHelper().IsProjectConnectionEnabledForEts5);

            File.WriteAllText(file, "<Settings><UseProjectDefaultConnection>False</UseProjectDefaultConnection></Settings>");
            // Only the text of UseProjectDefaultConnection changes between the two files, so that
            // text alone decides the flag.
            Assert.False(new EtsHelper().IsProjectConnectionEnabledForEts5);
        }
    }
}
