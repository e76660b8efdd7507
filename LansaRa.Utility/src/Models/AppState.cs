/*
 * Holds the connection state, communication mode, current foreground operation and the latest
 * measurement and status; MainFormPresentation.Create reads it to build the view state.
 */
using LansaRa.Protocol.Models;

namespace LansaRa.Utility.Models;

public sealed class AppState
{
    public ConnectionState Connection { get; set; }

    public CommunicationMode CommunicationMode { get; set; }

    public ForegroundOperation ForegroundOperation { get; set; }

    public DormevanU24Measurement? LatestMeasurement { get; set; }

    public DormevanU24Status? LatestStatus { get; set; }
}
