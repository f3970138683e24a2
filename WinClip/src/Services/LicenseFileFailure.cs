/*
 * Internal enum of eight license-file outcomes; None is the zero value, so it is the default.
 */
namespace WinClip.Services;

internal enum LicenseFileFailure
{
    None,
    Malformed,
    UnsupportedAlgorithm,
    BadSignature,
    PayloadUnreadable,
    NotYetValid,
    Expired,
    WrongProduct
}
