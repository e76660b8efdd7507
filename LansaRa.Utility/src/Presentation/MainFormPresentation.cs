/*
 * Builds the main window's texts and control enablement from an AppState snapshot, whether a port
 * is selected, and a logging display override. Create only reads its inputs and returns a new
 * MainFormViewState, so the caller must call it again after each state change. Measurement and
 * status are used only while connected, so readings left in the state after a disconnect are not
 * shown. The two internal helpers append a line to the raw text and decide whether the measurement
 * status should be shown.
 */
using LansaRa.Protocol.Models;
using LansaRa.Utility.Models;

namespace LansaRa.Utility.Presentation;

public sealed record MainFormViewState(
    string DeviceNameText,
    string MeasurementText,
    string UnitText,
    DormevanU24MeasurementStatus? MeasurementStatus,
    bool SensorPowerOn,
    bool IsLogging,
    bool PortSelectionEnabled,
    bool DiscoveryEnabled,
    bool ConnectEnabled,
    bool DisconnectEnabled,
    bool PowerEnabled,
    bool LoggingEnabled,
    bool LogDownloadEnabled,
    bool SettingsEnabled,
    bool CommandTestEnabled,
    bool RawSendEnabled,
    bool RawClearEnabled);

public static class MainFormPresentation
{
    /// <summary>
    /// Returns the line alone when the existing text is empty, so the text never starts with a
    /// newline: "" and "A" give "A", while "A" and "B" give "A", a newline, then "B".
    /// </summary>
    internal static string AppendRawLine(string existingText, string line)
    {
        return existingText.Length == 0
            ? line
            : existingText + Environment.NewLine + line;
    }

    /// <summary>
    /// Only Under and Over are shown; null and every other status stay hidden.
    /// </summary>
    internal static bool IsMeasurementStatusVisible(DormevanU24MeasurementStatus? status)
    {
        return status is DormevanU24MeasurementStatus.Under or DormevanU24MeasurementStatus.Over;
    }

    public static MainFormViewState Create(
        AppState state,
        bool hasSelectedPort,
        bool loggingDisplayOverride)
    {
        ArgumentNullException.ThrowIfNull(state);

        var connected = state.Connection == ConnectionState.Connected;
        var disconnected = state.Connection == ConnectionState.Disconnected;
        var normal = state.CommunicationMode == CommunicationMode.Normal;
        var idle = state.ForegroundOperation == ForegroundOperation.Idle;
        // Power, logging and settings actions need a connected device in Normal mode with no
        // foreground operation running.
        var operable = connected && normal && idle;
        var commandTest = state.CommunicationMode == CommunicationMode.CommandTest;

        var measurement = connected ? state.LatestMeasurement : null;
        var status = connected ? state.LatestStatus : null;
        // The override turns the logging display on even when the status is missing or reports
        // another logging state.
        var logging = loggingDisplayOverride || status?.LoggingState == DormevanU24LoggingState.Logging;

        // When disconnected the measurement text is empty; when connected with no measurement, or
        // with data validity other than Valid, it shows "----". Disconnect stays available in
        // CommandTest mode but not while Recovering.
        return new MainFormViewState(
            DeviceNameText: status?.DeviceName ?? string.Empty,
            MeasurementText: !connected ? string.Empty
                : measurement is null ? "----"
                : measurement.DataValidity == DormevanU24DataValidity.Valid ? measurement.ValueText
                : "----",
            UnitText: measurement?.Unit ?? string.Empty,
            MeasurementStatus: measurement?.Status,
            SensorPowerOn: status?.SensorPowerOn == true,
            IsLogging: logging,
            PortSelectionEnabled: disconnected,
            DiscoveryEnabled: disconnected,
            ConnectEnabled: disconnected && hasSelectedPort,
            DisconnectEnabled: connected && state.CommunicationMode != CommunicationMode.Recovering,
            PowerEnabled: operable,
            LoggingEnabled: operable,
            LogDownloadEnabled: operable
                && status?.LoggingState == DormevanU24LoggingState.DataAvailable,
            SettingsEnabled: operable,
            CommandTestEnabled: connected && idle && state.CommunicationMode is CommunicationMode.Normal or CommunicationMode.CommandTest,
            RawSendEnabled: connected && idle && commandTest,
            RawClearEnabled: connected && idle && commandTest);
    }
}
