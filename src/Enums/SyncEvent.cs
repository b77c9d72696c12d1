namespace Plugin.App.Enums;

/// <summary>
/// Kind of change that the message bus reports.
/// </summary>
public enum SyncEvent
{
    Create,
    Update,
    Delete
}
