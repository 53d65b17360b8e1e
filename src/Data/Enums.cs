namespace Elrelio.Client.Data
{
    /// <summary>
    /// Members have no explicit values, so inserting or reordering them shifts the underlying
    /// numbers.
    /// </summary>
    public enum VisibilityMode
    {
        AlwaysShow,
        AlwaysHide,
        DuringActivity,
    }

    public enum ActivityState
    {
        NotApplicable,
        None,
        InProgress,
    }

    /// <summary>
    /// Negative values mean no result yet; zero and up mean a check finished. Keep that split when
    /// adding members.
    /// </summary>
    public enum SignalState
    {
        Undefined = -2, // No check has been performed
        Loading =-1, // Check has been loaded, and we're waiting for the data
        None = 0, // Check has been performed, and there's no notable data (meeting with no joiners, no emails from senders, etc etc).
        Green = 1, // Check has been performed, and all data looks okay
        Amber = 2, // Check has been performed, and there are some warning signs (has not been reported by anyone in our data)
        Red = 3, // Check has been performed, and there are danger signs (has been reported before)
        Purple = 4 // Check has been performed, and at least one participant has been confirmed to be a known fraudster.
    }

    public enum GrantStatus
    {
        Unspecified,
        NotRequested,
        Disabled,
        Denied,
        DeniedGlobally,
        Allowed,
        Error,
    }
}
