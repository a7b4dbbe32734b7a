using System;

/// <summary>
/// The hidden numbers the wizard reads. The hidden data is not decoded in this tree, so none of
/// them is available.
/// </summary>
internal static class EmbeddedData
{
  public static int GetInt32(int index)
  {
    throw new NotSupportedException("The plug-in's hidden numbers are not decoded.");
  }

  public static double GetDouble(int index)
  {
    throw new NotSupportedException("The plug-in's hidden numbers are not decoded.");
  }
}
