// Plain stand-in for the JumpList library's reader of a program's automatic jump list (its recent
// files). It does not parse the real file format: it reads a text file with one recent file's
// full path a line, most recent first.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public string SourceFile { get; }

        /// <summary>The recent files' full paths, most recent first.</summary>
        public IReadOnlyList<string> RecentFilePaths { get; }

        public AutomaticDestination(string sourceFile)
        {
            SourceFile = sourceFile;
            RecentFilePaths = File.ReadAllLines(sourceFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        }
    }
}
