// Stand-in for IOServerConnection (see IOServerDcomWrapper.cs).
namespace IOServerConnection
{
    public class DcomConnectionInfo
    {
        public string PcName { get; set; }
        public string ProgramId { get; set; }
    }

    public class ServerConnectionChangedEventArgs : System.EventArgs
    {
        public bool IsMainServerConnected { get; set; }
    }
}
