/*
 * Lists the connection lifecycle, communication modes and foreground operations that AppState
 * records and that the main form's enabling rules check.
 */
namespace LansaRa.Utility.Models;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Disconnecting
}

public enum CommunicationMode
{
    Normal,
    CommandTest,
    Recovering
}

public enum ForegroundOperation
{
    Idle,
    ApplyingSetting,
    StartingLog,
    StoppingLog,
    DownloadingLog
}
