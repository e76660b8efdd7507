namespace LansaRa.Utility.Services;

/// <summary>
/// ログ取り込みとCSV保存の結果
/// </summary>
/// <param name="Completed">完了</param>
/// <param name="SavedFolder">保存先</param>
public sealed record LogDownloadWorkflowResult(bool Completed, string? SavedFolder);
