namespace SdaWindowsClient.Controls
{
    /// <summary>
    /// Interaction logic for ConnectionLog.xaml
    /// </summary>
    public partial class ConnectionLog
    {
        public ConnectionLog()
        {
            InitializeComponent();
        }
    }
}
