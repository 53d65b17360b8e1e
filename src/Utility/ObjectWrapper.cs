namespace Elrelio.Client.Utility
{
    /// <summary>
    /// A reference to a value that is filled in later, e.g. by a coroutine.
    /// </summary>
    public class ObjectWrapper<T>
    {
        public T Value { get; set; }
    }
}
