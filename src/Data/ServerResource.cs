using System;

namespace Elrelio.Client.Data
{
  /// <summary>
  /// Represents something downloaded from the server. May begin in an "empty"
  /// state where <see cref="HasTriedFetch"/> is false, initiates download,
  /// and signals <see cref="MarkSuccessfullyFetched"/> on success or <see
  /// cref="MarkTriedFetch"/> on failure.
  /// </summary>
  public class ServerResource<T>
  {
    public bool HasTriedFetch { get; private set; }

    /// <summary>
    /// Success is inferred from Value, which is why MarkSuccessfullyFetched rejects null.
    /// </summary>
    public bool HasSuccessfullyFetched => Value != null;

    public T Value { get; private set; }

    public ServerResource() {}

    /// <summary>
    /// Starts in the fetched state. A null value throws.
    /// </summary>
    public ServerResource(T value)
    {
      this.MarkSuccessfullyFetched(value);
    }

    public void MarkTriedFetch()
    {
      this.HasTriedFetch = true;
    }

    public void MarkSuccessfullyFetched(T value)
    {
      if (value == null)
      {
        throw new ArgumentNullException(nameof(value));
      }

      // A successful fetch also counts as tried, so HasTriedFetch is true whenever
      // HasSuccessfullyFetched is.
      this.MarkTriedFetch();
      this.Value = value;
    }
  }
}
