/*
 * Verification states; values start at 1, so zero is unnamed.
 */
namespace Elrelio.Client.Data.Shared
{
    public enum VerificationStatus
    {
        Pending = 1,
        Verified = 2,
        Denied = 3,
        Expired = 4
    }
}
