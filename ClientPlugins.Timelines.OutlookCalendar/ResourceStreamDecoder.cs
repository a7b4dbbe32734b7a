using System;
using System.IO;

/// <summary>
/// Reads the plug-in's hidden string table. The hidden data is not decoded in this tree, so the
/// strings it holds (and the wizard that reads them) are not available.
/// </summary>
internal static class ResourceStreamDecoder
{
  public static Stream Decode(Stream stream)
  {
    throw new NotSupportedException("The plug-in's hidden string table is not decoded.");
  }
}
