namespace LocaleInpector
{
  /// <summary>Counters of one run: files seen, files changed, warnings and errors.</summary>
  internal sealed class Status
  {
    public int Errors;
    public int Warnings;
    public int Files;
    public int Comparisons;

    /// <summary>
    /// Adds each counter of other into this one; other is left unchanged.
    /// </summary>
    public void Add(Status other)
    {
      Errors += other.Errors;
      Warnings += other.Warnings;
      Files += other.Files;
      Comparisons += other.Comparisons;
    }
  }// Status
}// LocaleInpector
