namespace NorroTia.App.Dock;

/// <summary>Outcome of asking the elevated window helper to start.</summary>
internal enum ElevatedHelperStartStatus
{
    Started,
    DeclinedThisSession,
    UserCancelled,
    HelperMissing,
    Failed,
}
