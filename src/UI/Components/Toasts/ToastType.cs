namespace Elrelio.Client.UI.Components.Toasts
{
    /// <summary>
    /// Denotes a type an instanciable Toast Notification.
    /// </summary>
    public enum ToastType
    {
        /// <summary>
        /// An error toast (colored red).
        /// </summary>
        Error,
        /// <summary>
        /// An info toast (colored amber).
        /// </summary>
        Info,
        /// <summary>
        /// A success toast (colored green).
        /// </summary>
        Success
    }
}
