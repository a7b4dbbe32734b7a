/*
 * Tests the document-tracking plug-ins through a PluginHost built on a fresh temporary directory.
 * Each test writes rule files before calling Host, which loads the plug-ins. Local rules go under
 * PluginContent and common rules go beside the plug-in's assembly. Document then asks the single
 * custom-title retriever about a made-up window. Rules are tab-separated lines, and the cases
 * trace which column gives the group and which gives the name. Other tests cover migration of an
 * old rules file, pick-up of an edited file with per-window caching, the jump-list lookup of
 * recent file paths, and the program retrievers with a replaced running-object-table lookup.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Example;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.CustomTitle;
using Xunit;

namespace Tests
{
    public class DocumentTrackingTests : IDisposable
    {
        /// <summary>
        /// The jump-list test turns this key on through the host's settings after the plug-ins are
        /// loaded.
        /// </summary>
        private const string JumpListSetting = "Plugins.OfficeDocumentTitlesModule.IsEnabled";
        /// <summary>
        /// Each test instance gets its own directory, so hosts, rule files and the old rules file
        /// of one test never meet another's. Dispose removes it with everything under it.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory("documents").FullName;
        /// <summary>
        /// Set by Host and read by Document and the settings calls, so Host must run before either
        /// of them.
        /// </summary>
        private PluginHost _host;

        public void Dispose()
        {
            // The null check covers a test that fails before any host exists. The host is disposed
            // before its directory is deleted.
            _host?.Dispose();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Per-user rules file under the host's content directory. The default-file and migration
        /// tests read it after loading to see what the plug-in left there.
        /// </summary>
        private string LocalRules => Path.Combine(_dir, "PluginContent", "Plugins.CustomTitle", "rules.txt");

        /// <summary>
        /// Rules are written after the host is constructed but before LoadPlugins, so they are in
        /// place at load. A null argument writes nothing and leaves the local file to the plug-in.
        /// The common file's folder comes from the host, so it can only be named once _host exists.
        /// </summary>
        private PluginHost Host(string localRules = null, string commonRules = null)
        {
            _host = new PluginHost(_dir);
            if (localRules != null)
                Write(LocalRules, localRules);
            if (commonRules != null)
                Write(Path.Combine(_host.AssemblyDir("Plugins.CustomTitle"), "rules.txt"), commonRules);
            return _host.LoadPlugins();
        }

        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Single throws unless exactly one custom-title retriever is loaded. The window handle
        /// defaults to 1. Tests pass other handles where an answer cached for a window would hide a
        /// change.
        /// </summary>
        private DocumentInfo Document(string process, string title, nint window = 1)
            => _host.DocumentRetrievers().OfType<CustomTitleRetreiver>().Single()
                .GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 7, WindowHandle = window });

        [Fact]
        public void HostLoadsTheDocumentPluginsAndAsksTheirRetrieversInCallOrder()
        {
            // The names are compared in list order, so a change in how the host orders its
            // retrievers fails this test.
            var retrievers = Host().DocumentRetrievers().Select(r => r.GetType().Name).ToArray();

            Assert.Equal(new[] { "AutoCADRetriever", "InventorRetriever", "CustomTitleRetreiver" }, retrievers);
        }

        /// <summary>
        /// Columns are split on tabs: process, title pattern, then (counting from one) a document
        /// pattern in the fifth, its replacement in the seventh and a title replacement in the
        /// eighth. For "main in proj" the title pattern captures main and proj. The group is the
        /// first non-empty capture, main, and the name is the document pattern's first group, proj,
        /// or $2/$1 rewritten as proj/main. In the bar cases the title's trailing space follows the
        /// last bar, so the pattern anchored with $ fails, while without $ the blank first group is
        /// skipped for report.
        /// </summary>
        [Theory]
        // Title replacement: the whole title is rewritten.
        [InlineData("notepad\t^(.*) - Notepad$\t\t\t\t\t\t$1", "Notepad", "a.txt - Notepad", "a.txt", "a.txt")]
        // Capture groups: the first group that is not empty after trimming.
        [InlineData("app\t^(\\s*)\\|(.*)\\|$", "app", " |report| ", null, null)]
        [InlineData("app\t^(\\s*)\\|(.*)\\|", "app", " |report| ", "report", "report")]
        // Document pattern without replacement: its first group; with replacement: the rewrite.
        [InlineData("app\t^(\\w+) in (\\w+)$\t\t\t(\\w+)$", "app", "main in proj", "main", "proj")]
        [InlineData("app\t^(\\w+) in (\\w+)$\t\t\t^(\\w+) in (\\w+)$\t\t$2/$1", "app", "main in proj", "main", "proj/main")]
        // A document pattern that does not match skips the rule.
        [InlineData("app\t^(\\w+)\t\t\tnever\t\t$0", "app", "main", null, null)]
        // Other process, comment line, no process name.
        [InlineData("other\t(.*)", "app", "main", null, null)]
        [InlineData("#app\t(.*)", "app", "main", null, null)]
        [InlineData("\t(.*)", "app", "main", null, null)]
        public void RuleColumnsGiveTheDocument(string rule, string process, string title, string? group, string? name)
        {
            // The case's rule line is the whole local rules file, and no common rules are written.
            Host(rule);

            var document = Document(process, title);

            // Document is null when no rule applies, so both asserts then compare null with null.
            Assert.Equal(group, document?.DocumentGroupName);
            Assert.Equal(name, document?.DocumentName);
        }

        [Fact]
        public void LocalRulesComeBeforeCommonRules()
        {
            // Both files have a rule for app and the local one wins for x. Only the common file
            // has a rule for the process named only, and that rule still applies.
            Host("app\t^(.*)$\t\t\t\t\t\tlocal $1", "app\t^(.*)$\t\t\t\t\t\tcommon $1\nonly\t^(.*)$\t\t\t\t\t\tcommon $1");

            Assert.Equal("local x", Document("app", "x").DocumentGroupName);
            Assert.Equal("common y", Document("only", "y").DocumentGroupName);
        }

        [Fact]
        public void DefaultRulesFileIsWrittenOnFirstStartAndHoldsNoRule()
        {
            // No local rules are passed, so whatever is in the local file after loading was
            // written by the plug-in.
            Host();

            var lines = File.ReadAllLines(LocalRules);
            Assert.NotEmpty(lines);
            Assert.All(lines, l => Assert.StartsWith("#", l));
            // This title matches the first theory case's rule, yet no document comes back, because
            // every default line is a comment.
            Assert.Null(Document("notepad", "a.txt - Notepad"));
        }

        /// <summary>
        /// In the four cases: custom old rules with no local file move in and the old file is
        /// removed. They also replace a local file that still holds the default text. A local file
        /// with the user's own rule is kept along with the old file. An old file holding only the
        /// default text is moved in and removed.
        /// </summary>
        public static TheoryData<string, string, string, bool> MigrationCases()
        {
            var custom = "old\t(.*)";
            return new TheoryData<string, string, string, bool>
            {
                // old rules file, local rules file before, local rules file after, old file still there
                { custom, null, custom, false },
                { custom, "default", custom, false },
                { custom, "mine\t(.*)", "mine\t(.*)", true },
                { "default", null, "default", false },
            };
        }

        [Theory]
        [MemberData(nameof(MigrationCases))]
        public void OldRulesFileIsMigrated(string oldRules, string localBefore, string localAfter, bool oldKept)
        {
            // A throw-away host on its own folder writes the default rules file, whose text stands
            // in wherever a case says "default". It is disposed at once, so only the test's host
            // stays loaded.
            var defaultRules = new PluginHost(Path.Combine(_dir, "first")).LoadPlugins();
            defaultRules.Dispose();
            var defaultText = File.ReadAllText(Path.Combine(_dir, "first", "PluginContent", "Plugins.CustomTitle", "rules.txt"));
            string Text(string text) => text == "default" ? defaultText : text;
            // The old rules file sits at the top of the host directory and is written before Host
            // runs, so migration happens during LoadPlugins.
            var oldFile = Path.Combine(_dir, "OfficeDocumentNames.document_names.txt");
            Write(oldFile, Text(oldRules));

            Host(localBefore == null ? null : Text(localBefore));

            // Both the local file's full text and the existence of the old file are checked after
            // a single load.
            Assert.Equal(Text(localAfter), File.ReadAllText(LocalRules));
            Assert.Equal(oldKept, File.Exists(oldFile));
        }

        [Fact]
        public void EditOfLocalRulesIsPickedUpWhileTheLastWindowKeepsItsCachedDocument()
        {
            Host("app\t^(.*)$\t\t\t\t\t\tfirst $1");
            Assert.Equal("first a", Document("app", "a", window: 1).DocumentGroupName);

            // The file is overwritten while the host runs and no reload is called, so the plug-in
            // has to notice the change itself.
            File.WriteAllText(LocalRules, "app\t^(.*)$\t\t\t\t\t\tsecond $1");
            // The window asked last keeps its cached document; another window gets the new rule.
            Assert.Equal("first a", Document("app", "a", window: 1).DocumentGroupName);
            // A window asked before the edit is seen keeps its answer, so each try is a new window.
            var window = 2;
            // The loop polls every 100 ms for up to 20 seconds. If the change is never seen, the
            // last assert fails on the old text.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (Document("app", "b", window).DocumentGroupName != "second b" && DateTime.UtcNow < deadline)
            {
                window++;
                Thread.Sleep(100);
            }

            Assert.Equal("second b", Document("app", "b", window).DocumentGroupName);
        }

        [Fact]
        public void WithTheJumpListSettingOnTheRecentFileGivesTheDocumentPath()
        {
            var config = Path.Combine(_dir, "config");
            // The variable is set before the destinations directory is asked for, and the
            // recent-file list is written into that directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            Write(Path.Combine(JumpListRecentFileRetriever.GetAutomaticDestinationsDir(), "app.automaticDestinations-ms"),
                "/docs/other.txt\n/docs/a.txt\n");
            Host("notepad\t^(.*) - Notepad$\t\t\t\t\t\t$1");
            _host.Settings.Set(JumpListSetting, true);

            Assert.Equal("/docs/a.txt", Document("notepad", "a.txt - Notepad").DocumentName);
            // b.txt has no recent entry, so the name falls back to the rule's rewrite on a
            // separate window.
            Assert.Equal("b.txt", Document("notepad", "b.txt - Notepad", window: 2).DocumentName);
        }

        [Fact]
        public void JumpListLookupIsFinalOnceFoundOrOutOfRetries()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_dir, "config"));
            Write(Path.Combine(JumpListRecentFileRetriever.GetAutomaticDestinationsDir(), "app.automaticDestinations-ms"), "/docs/a.txt");
            var retriever = new JumpListRecentFileRetriever();

            // The uppercase name still finds /docs/a.txt, so the lookup ignores case. The true
            // marks the answer as final.
            Assert.Equal(("/docs/a.txt", true), retriever.GetRecentFilePathDocument("A.TXT", 7));
            // Six lookups for a name that is not in the list: the first five give a null path that
            // is not final, and the sixth gives a null path marked final.
            var misses = Enumerable.Range(0, 6).Select(_ => retriever.GetRecentFilePathDocument("b.txt", 7)).ToArray();
            Assert.All(misses.Take(5), m => Assert.Equal((null, false), m));
            Assert.Equal((null, true), misses[5]);
        }

        [Theory]
        [InlineData("acadml", "AutoCAD.Application", "AutoCADRetriever")]
        [InlineData("inventor", "Inventor.Application", "InventorRetriever")]
        public void ProgramRetrieversAnswerOnlyForTheirRunningProcess(string process, string progId, string retrieverName)
        {
            var retriever = Host().DocumentRetrievers().Single(r => r.GetType().Name == retrieverName);
            var window = new ApplicationInfo { ProcessName = process, WindowTitle = "drawing", WindowHandle = 1 };

            // A window of another process gets no document and no error.
            Assert.Null(retriever.GetDocument(new ApplicationInfo { ProcessName = "notepad", WindowTitle = "drawing" }));
            // With the unpatched lookup, the program's own process gets a COMException that
            // reaches the caller with its error code.
            Assert.Equal(unchecked((int)0x800401E3), Assert.Throws<COMException>(() => retriever.GetDocument(window)).ErrorCode);

            var notRunning = MarshalEx.RunningObjectTable;
            // The static lookup is wrapped to throw the busy error for this program id only. It is
            // restored in finally so later tests see the original.
            MarshalEx.RunningObjectTable = id => id == progId ? throw new COMException("busy", unchecked((int)0x8001010A)) : notRunning(id);
            try
            {
                // Busy: nothing cached for this window yet, so no document, and no error.
                Assert.Null(retriever.GetDocument(window));
            }
            finally
            {
                MarshalEx.RunningObjectTable = notRunning;
            }
        }
    }
}
