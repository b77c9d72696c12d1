namespace Plugin.App.Enums;

/// <summary>
/// Coupon status.
/// </summary>
public enum CouponStatus
{
    Active,
    Using,
    Used,
    Deleted
}
