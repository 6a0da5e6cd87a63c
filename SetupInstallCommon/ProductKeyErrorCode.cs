namespace SetupInstallCommon;

/// <summary>
/// Result of a product key check. The installer screens use the older names, which are aliases of
/// the same values.
/// </summary>
public enum ProductKeyErrorCode
{
    Success = 0,
    InvalidFormat = 1,
    Expired = 2,
    NotRegistered = 3,
    NetworkError = 4,
    CancelByExternal = 5,
    MessageAlreadyShown = 6,
    HttpTimeout = 7,

    NoError = Success,
    InvalidProductKey = InvalidFormat,
    ProductKeyHasExpired = Expired,
    ProductKeyIsNotRegistered = NotRegistered,
    Canceled = CancelByExternal,
}
