namespace Plugin.App.Enums;

/// <summary>
/// Kind of coupon API call waiting in the queue.
/// </summary>
public enum QueueType
{
    Create,
    Update,
    Refund
}
