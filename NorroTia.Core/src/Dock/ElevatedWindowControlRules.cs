namespace NorroTia.Core.Dock;

/// <summary>
/// Rules shared with the elevated window helper.
/// </summary>
public static class ElevatedWindowControlRules
{
    private const string PipeNamePrefix = "NorroTia.ElevatedWindowHelper";

    /// <summary>
    /// A pipe name unique to this client process and start attempt, for example
    /// "NorroTia.ElevatedWindowHelper.1234.0f8fad5bd9cb469fa16570867728950e". It holds no spaces or
    /// quotes, so it passes safely as one command-line argument.
    /// </summary>
    public static string BuildPipeName(int parentProcessId, Guid nonce) =>
        $"{PipeNamePrefix}.{parentProcessId}.{nonce:N}";
}
