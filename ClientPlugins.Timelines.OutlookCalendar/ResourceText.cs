/*
 * Serves strings from an embedded resource table keyed by integer codes. GetString goes through
 * the lazily built ResourceTable singleton. On first use that singleton reads every
 * length‑prefixed string from a manifest resource stream into a dictionary.
 */
using System.IO;
using System.Reflection;
using System.Collections.Generic;

internal sealed class ResourceText
{
  public static string GetString(int stringCode)
  {
    return ResourceTable.Instance.Lookup(stringCode);
  }

  public static string DecodeString(int i)
  {
    char[] chars = "".ToCharArray();
    for (var arraySizeCounter = chars.Length - 1; arraySizeCounter >= 0; arraySizeCounter--)
    {
      chars[arraySizeCounter] = (char)(chars[arraySizeCounter] ^ 98 ^ i);
    }
    return new string(chars);
  }

  private delegate string StringDecoder(int i);

  private sealed class ResourceTable
  {
    private static readonly StringDecoder _stringDecoder = new StringDecoder(DecodeString);
    /// <summary>
    /// Static initializers run in textual order, so _stringDecoder is set before this constructor
    /// runs and calls it.
    /// </summary>
    public static readonly ResourceTable Instance = new ResourceTable();

    private readonly Dictionary<int, string> _strings;

    private ResourceTable()
    {
      Stream stream = ResourceStreamDecoder.Decode(Assembly.GetExecutingAssembly().GetManifestResourceStream(_stringDecoder(0)));
      BinaryReader reader = new BinaryReader(stream);
      _strings = new Dictionary<int, string>();
      long endPosition = stream.Length;
      while (stream.Position < endPosition)
      {
        // Arguments are evaluated left to right, so the key comes from the position before
        // ReadString advances it; a repeated key would make Add throw.
        _strings.Add(((int)stream.Position + 5) ^ 11289, reader.ReadString());
      }
    }

    public string Lookup(int stringCode)
    {
      // An unknown code makes the dictionary indexer throw KeyNotFoundException.
      return _strings[stringCode];
    }
  }
}
