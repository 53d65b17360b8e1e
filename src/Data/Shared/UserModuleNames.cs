namespace Elrelio.Client.Data.Shared
{
    /// <summary>
    /// Module names used by the client side to designate which user feature to enable/disable.
    /// </summary>
    public static class UserModuleNames
    {
        /// <summary>
        /// Lowercase value; an ordinal comparison will not match other casings.
        /// </summary>
        public const string EMAIL = "email";
 
    }
}
