/*
 * Reports a grant as missing when its status is Denied, DeniedGlobally or NotRequested.
 */
namespace Elrelio.Client.Data
{
  public static class GrantStatusExtensions
  {
    public static bool IsMissing(this GrantStatus status)
    {
      return status == GrantStatus.Denied ||
        status == GrantStatus.DeniedGlobally ||
        status == GrantStatus.NotRequested;
    }
  }
}
