namespace Calvevo.Zip
{
  public enum CompressionMethod
  {
    Unsupported = -1,
    Stored = 0,
    Deflated = 8
  }
}
