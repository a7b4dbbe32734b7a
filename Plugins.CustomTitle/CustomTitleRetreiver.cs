/*
 * Turns a tracked application's window title into a document record by matching it against
 * tab-separated rules from a local and a common rules file. The rules load lazily on first use.
 * Reading the local file path also starts a file watcher, and its change event clears the cached
 * rules so the next lookup rereads both files. GetDocument, the watcher callback and Dispose share
 * one lock, so a reload never overlaps a lookup. Results may be held in a recent-file cache. When
 * the jump-list retriever is enabled, the document name may be replaced by a recent file path.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.NoCache, CallOrder = 11)]
    public class CustomTitleRetreiver: IDocumentRetreiver, IDisposable
    {
        // class to hold custom title rules
        private class WindowRule
        {
            /// <summary>
            /// Each property holds one trimmed tab-separated column of a rule line. An optional
            /// column is null when it is absent or blank, and GetDocument relies on that null to
            /// tell whether a pattern or replacement was given.
            /// </summary>
            public string ProcessName { get; set; }
            public string TitlePattern { get; set; }
            /// <summary>
            /// Read from column 4, while the title replacement comes from column 7 and the document
            /// replacement from column 6.
            /// </summary>
            public string DocumentPattern { get; set; }
            public string TitleReplacement { get; set; }
            public string DocumentReplacement { get; set; }
        }

        private readonly string m_commonRulesDir;
        private readonly string m_localRulesDir;
        private readonly JumpListRecentFileRetriever m_jumpListRecentFileRetriever;
        private readonly RecentFileCache m_recentFileCache;
        private CustomTitleFileWatcher m_watcher;
        private string m_local_rules_file = null;
        private string m_common_rules_file = null;
        private readonly object m_sync_lock_obj = new object();
        /// <summary>
        /// Null means the rules are not loaded yet or were invalidated by the watcher.
        /// </summary>
        private WindowRule[] m_title_rules = null;

        private string m_LocalRulesFile
        {
            get
            {
                // The path must be stored before Enable runs, because Enable reads this property
                // again. Reversing the two steps would recurse until the stack overflows.
                if (m_local_rules_file == null)
                {
                    m_local_rules_file = GetLocalRulesFilePath();
                    Enable();
                }
                return m_local_rules_file;
            }
        }

        /// <summary>
        /// The common file is not watched, so its edits are picked up only when a local-file change
        /// clears the rules.
        /// </summary>
        private string m_CommonRulesFile =>
            m_common_rules_file??(m_common_rules_file = GetCommonRulesFilePath());

        /// <summary>
        /// Union uses default reference equality and WindowRule does not override Equals, so no
        /// rule is dropped. Local rules come first and are tried before common ones.
        /// ReadRulesFromFile never returns null, so the array is always built.
        /// </summary>
        private WindowRule[] m_TitleRules =>
            m_title_rules??(m_title_rules = ReadRulesFromFile(m_LocalRulesFile)
                                                             .Union(ReadRulesFromFile(m_CommonRulesFile)).ToArray());

        public string GetCommonRulesFilePath()
        {
            return Path.Combine(m_commonRulesDir, "rules.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return Path.Combine(m_localRulesDir, "rules.txt");
        }

        /// <summary>
        /// Does not read any file or start the watcher; both happen on the first GetDocument call.
        /// </summary>
        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
        {
            m_commonRulesDir = commonRulesDir;
            m_localRulesDir = localRulesDir;
            m_jumpListRecentFileRetriever = jumpListRecentFileRetriever;
            m_recentFileCache = new RecentFileCache();
        }

        /// <summary> Retreive document if rule matched </summary>
        /// <param name="application">Application to retrieve document for</param>
        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (m_sync_lock_obj)
            {
                if (m_TitleRules == null)
                    return null;

                // A cached result is returned before any rule is evaluated.
                var documentFromCache = m_recentFileCache.GetOrClearFromCache(application);
                if (documentFromCache != null)
                    return documentFromCache;

                // Rules are tried in order, and the first one yielding a non-empty group name
                // wins. Example: process "WINWORD" matches a rule for "winword".
                foreach (var rule in m_TitleRules
                                     .Where(r => string.Equals(application.ProcessName, r.ProcessName,
                                         StringComparison.OrdinalIgnoreCase)))
                {
                    var documentGroupName = "";
                    var documentName = "";

                    var hasTitleReplacement = rule.TitleReplacement != null;

                    if (hasTitleReplacement) // if there is a title replacement, use it to set documentGroupName
                    {
                        // extract documentGroupName
                        if (!TryRegexReplaceIfTitleMatch(application.WindowTitle, rule.TitlePattern,
                                rule.TitleReplacement, out var replacedName))
                            continue;
                        documentGroupName = replacedName;
                    }
                    else // if there is no title replacement, take documentGroupName from the matched groups
                    {
                        // Without a replacement, a failed match does not skip the rule; the group
                        // name stays empty and the check before building the result rejects it.
                        // Example: pattern "^(.*) - Word$" on "Report - Word" gives "Report".
                        var groupMatch = Regex.Match(application.WindowTitle, rule.TitlePattern);
                        if (groupMatch.Success && groupMatch.Groups.Count >= 2)
                        {
                            for (var i = 1; i < groupMatch.Groups.Count; i++)
                            {
                                // Groups are trimmed, so groups "" and " Doc " give "Doc".
                                documentGroupName = groupMatch.Groups[i].ToString().Trim();
                                if (!string.IsNullOrEmpty(documentGroupName))
                                    break; // if we find a non empty match, break out of the for loop to save the current one. Otherwise, take the last matched value
                            }
                        }
                    }

                    // extract documentName
                    var hasDocumentPattern = rule.DocumentPattern != null;
                    if (hasDocumentPattern) // if there is a document pattern, use it to set documentName
                    {
                        if (rule.DocumentReplacement != null)
                        {
                            // A failed document match skips the rule even when a group name was
                            // already found.
                            if (!TryRegexReplaceIfTitleMatch(application.WindowTitle, rule.DocumentPattern,
                                    rule.DocumentReplacement, out var replacedName))
                                continue;
                            documentName = replacedName;
                        }
                        else // if there is no document replacement, take documentName from the matched groups
                        {
                            var docMatch = Regex.Match(application.WindowTitle, rule.DocumentPattern);
                            if (docMatch.Success && docMatch.Groups.Count >= 2)
                            {
                                for (var j = 1; j < docMatch.Groups.Count; j++)
                                {
                                    documentName = docMatch.Groups[j].ToString().Trim();
                                    if (!string.IsNullOrEmpty(documentName))
                                        break; // if we find a non empty match, break out of the for loop to save the current one. Otherwise, take the last matched value
                                }
                            }
                        }
                    }
                    else // if there is no document pattern set, we set documentName to documentGroupName
                    {
                        documentName = documentGroupName;
                    }

                    // An empty group name moves on to the next rule, whatever the document name
                    // is.
                    if (!string.IsNullOrEmpty(documentGroupName))
                    {
                        DocumentInfo documentInfo;
                        // With jump lists disabled, every result is cached.
                        if (!m_jumpListRecentFileRetriever.IsEnabled)
                        {
                            documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = documentGroupName,
                                DocumentName = documentName,
                                DocumentType = "str/custom-title"
                            };

                            m_recentFileCache.Cache(application, documentInfo);
                        }
                        else
                        {
                            // Requires application.ProcessId to have a value, since .Value is read
                            // directly.
                            var documentPathInfo =
                                m_jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName,
                                    application.ProcessId.Value);
                            var recentFilePath = documentPathInfo.path;

                            // Falls back to the title-derived document name when no recent file
                            // path was found.
                            documentInfo = new DocumentInfo
                            {
                                DocumentGroupName = documentGroupName,
                                DocumentName = recentFilePath ?? documentName,
                                DocumentType = "str/custom-title"
                            };

                            // Cached only when the lookup reports exceeded and either a path was
                            // found or the retry check returns true. Otherwise the next call
                            // reruns the rules and the lookup.
                            if (documentPathInfo.exceeded &&
                                (recentFilePath != null ||
                                 m_recentFileCache.CheckJumpListFileRetryExceeded(true)))
                                m_recentFileCache.Cache(application, documentInfo);
                        }

                        return documentInfo;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Replaces every match in the whole title, so unmatched text stays in the result. The
        /// evaluator counts matches, and a true result means at least one match. Example: title
        /// "a.txt - Notepad", pattern "^(.*) - (\w+)$", replacement "$2: $1" gives "Notepad:
        /// a.txt".
        /// </summary>
        private bool TryRegexReplaceIfTitleMatch(
            string windowTitle,
            string titleRegexMatchPattern,
            string nameRegexReplacePattern,
            out string replacedName)
        {
            var count = 0;
            var evaluator = new MatchEvaluator(match =>
            {
                count++;
                // Result expands group references such as $1 in the replacement against this
                // match.
                return match.Result(nameRegexReplacePattern);
            });
            replacedName = Regex.Replace(windowTitle, titleRegexMatchPattern, evaluator);
            return count > 0;
        }

        /// <summary>
        /// Stops the watcher but leaves the loaded rules. A later GetDocument does not restart the
        /// watcher, because the local path is already set.
        /// </summary>
        public void Dispose()
        {
            lock (m_sync_lock_obj)
            {
                Disable();
            }
        }

        private void Enable()
        {
            try
            {
                // Removing any existing watcher first means a restart never leaves two watchers
                // subscribed.
                Disable();
                m_watcher = new CustomTitleFileWatcher(m_LocalRulesFile);
                m_watcher.Changed += WatcherOnChanged;
                m_watcher.Start();
            }
            catch (Exception ex)
            {
                // Failures are only logged; lookups keep working with the loaded rules, but local
                // edits are no longer noticed.
                ApplicationLog.WriteError(ex);
            }
        }

        private void Disable()
        {
            if (m_watcher == null)
                return;

            // Unsubscribing before Stop keeps a late event from reaching this instance.
            m_watcher.Changed -= WatcherOnChanged;
            m_watcher.Stop();
            m_watcher = null;
        }

        private void WatcherOnChanged(object sender, EventArgs eventArgs)
        {
            lock (m_sync_lock_obj)
            {
                // Taking the same lock as GetDocument means the next lookup sees either the old
                // array or a fresh reread of both files.
                m_title_rules = null;
            }
        }

        /// <summary>
        /// A missing file leaves the text empty and yields no rules. Any exception is logged and
        /// gives an empty array for that file only.
        /// </summary>
        private static WindowRule[] ReadRulesFromFile(string filename)
        {
            try
            {
                var fileText = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    if (File.Exists(filename))
                        fileText = File.ReadAllText(filename, Encoding.UTF8);
                });

                // Keeps lines that do not start with # and contain a tab after at least one
                // character, so parts[1] always exists. Example: "notepad\t^(.*) - Notepad$" gives
                // a rule with both replacements and the document pattern null.
                return fileText.Split(new[] {Environment.NewLine}, StringSplitOptions.None)
                    .Where(l => !l.StartsWith("#") && l.IndexOfAny(new[] {'\t'}) > 0)
                    .Select(l =>
                    {
                        var parts = l.Split('\t');
                        return new WindowRule
                        {
                            ProcessName = parts[0].Trim(),
                            TitlePattern = parts[1].Trim(),
                            DocumentPattern = GetRulePart(parts, 4),
                            TitleReplacement = GetRulePart(parts, 7),
                            DocumentReplacement = GetRulePart(parts, 6)
                        };
                    })
                    .ToArray();
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
                return new WindowRule[0];
            }
        }

        /// <summary>
        /// Returns null when the column is missing, null or blank after trimming, otherwise the
        /// trimmed value.
        /// </summary>
        internal static string GetRulePart(string[] parts, int index)
        {
            if (parts.Length <= index)
                return null;
            var value = parts[index];
            if (value == null)
                return null;
            value = value.Trim();
            if (string.IsNullOrEmpty(value))
                return null;
            return value;
        }
    }
}
