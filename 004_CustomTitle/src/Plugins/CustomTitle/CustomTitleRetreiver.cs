/*
 * Derives a document group and name for the active window by matching its process name and window
 * title against tab-separated rules from a local and a common rules file. The rules load lazily,
 * local file first. Reading the local path starts a file watcher, and its change event clears the
 * loaded rules so the next lookup rereads both files. GetDocument, Dispose and the watcher
 * callback share one lock. GetDocument first checks a recent-file cache, then tries the matching
 * rules in order and returns the first result with a non-empty group, optionally replacing the
 * name with a recent file path from the jump list.
 */
#nullable enable

using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Plugins.CustomTitle
{
  [DocumentRetreiver(CallOrder = 11, DocumentCacheOption = DocumentCacheOption.None)]
  public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
  {
    private readonly string _commonRulesDirectory;
    private readonly string _localRulesDirectory;

    private readonly JumpListRecentFileRetriever _jumpListRecentFileRetriever;
    private readonly RecentFileCache _recentFileCache;

    private CustomTitleFileWatcher? _customTitleFileWatcher;

    private string? _localRulesFilePath;
    private string? _commonRulesFilePath;
    /// <summary>
    /// Null means the rules have not been loaded yet or were cleared by a change to the local file.
    /// </summary>
    private RuleEntry[]? _rules;

    /// <summary>
    /// The first read also starts the watcher, and the cached path keeps that from happening again,
    /// so only the local file is watched.
    /// </summary>
    private string LocalRulesFilePath
    {
      get
      {
        if (_localRulesFilePath == null)
        {
          _localRulesFilePath = GetLocalRulesFilePath();
          SetupFileWatcher();
        }
        return _localRulesFilePath;
      }
    }

    private string CommonRulesFilePath
    {
      get
      {
        return _commonRulesFilePath ??= GetCommonRulesFilePath();
      }
    }

    private RuleEntry[] Rules
    {
      get
      {
        // RuleEntry uses reference equality, so Union keeps every entry; local rules come first
        // and win in GetDocument's first-match loop.
        return _rules ??= GetRules(LocalRulesFilePath).Union(GetRules(CommonRulesFilePath)).ToArray();
      }
    }

    public string GetCommonRulesFilePath()
    {
      return System.IO.Path.Combine(_commonRulesDirectory, "ManicTime-customtitle.rules");
    }

    public string GetLocalRulesFilePath()
    {
      return System.IO.Path.Combine(_localRulesDirectory, "ManicTime-customtitle.rules");
    }

    public CustomTitleRetreiver(string commonRulesDir, string localRulesDir, JumpListRecentFileRetriever jumpListRecentFileRetriever)
    {
      _commonRulesDirectory = commonRulesDir;
      _localRulesDirectory = localRulesDir;
      _jumpListRecentFileRetriever = jumpListRecentFileRetriever;
      _recentFileCache = new RecentFileCache();
    }

    private readonly object _lock = new();

    public DocumentInfo? GetDocument(ApplicationInfo application)
    {
      lock (_lock)
      {
        if (Rules != null)
        {
          // A cache hit returns before any rule or regex is evaluated.
          DocumentInfo? cacheDocumentInfo = _recentFileCache.GetOrClearFromCache(application);
          if (cacheDocumentInfo != null)
          {
            return cacheDocumentInfo;
          }

          // A rule whose replacement pattern matches nowhere is skipped with continue, and the
          // next rule for the same process is tried.
          foreach (RuleEntry internalRule in Rules.Where(match => string.Equals(application.ProcessName, match.ProcessName, StringComparison.OrdinalIgnoreCase)))
          {
            string documentGroupName = "";
            string documentName = "";

            // With a replacement, the group is the whole title after substitution, e.g. pattern
            // "(.*) - Editor", replacement "$1", title "a.txt - Editor" gives "a.txt". Without
            // one, the first non-empty trimmed capture group is used, and a pattern with no groups
            // leaves the group empty.
            if (internalRule.GroupReplacement != null)
            {
              if (!ReplaceWindowTitle(application.WindowTitle, internalRule.GroupPattern, internalRule.GroupReplacement, out string s))
              {
                continue;
              }

              documentGroupName = s;
            }
            else
            {
              Match match = Regex.Match(application.WindowTitle, internalRule.GroupPattern);
              if (match.Success && match.Groups.Count >= 2)
              {
                for (int j = 1; j < match.Groups.Count; j++)
                {
                  documentGroupName = match.Groups[j].ToString().Trim();

                  if (!string.IsNullOrEmpty(documentGroupName))
                  {
                    break;
                  }
                }
              }
            }

            // The name uses the same two modes; with no name pattern the name equals the group.
            if (internalRule.NamePattern != null)
            {
              if (internalRule.NameReplacement != null)
              {
                if (!ReplaceWindowTitle(application.WindowTitle, internalRule.NamePattern, internalRule.NameReplacement, out string s))
                {
                  continue;
                }

                documentName = s;
              }
              else
              {
                Match match = Regex.Match(application.WindowTitle, internalRule.NamePattern);
                if (match.Success && match.Groups.Count >= 2)
                {
                  for (int j = 1; j < match.Groups.Count; j++)
                  {
                    documentName = match.Groups[j].ToString().Trim();

                    if (!string.IsNullOrEmpty(documentName))
                    {
                      break;
                    }
                  }
                }
              }
            }
            else
            {
              documentName = documentGroupName;
            }

            // An empty group falls through to the next rule; if no rule produces one, the method
            // returns null.
            if (!string.IsNullOrEmpty(documentGroupName))
            {
              if (_jumpListRecentFileRetriever.IsEnabled)
              {
                (string? filePath, bool isRetrieved) = _jumpListRecentFileRetriever.GetRecentFilePathDocument(documentGroupName, application.ProcessId!.Value);
                DocumentInfo documentInfo = new DocumentInfo
                {
                  DocumentGroupName = documentGroupName,
                  DocumentName = filePath ?? documentName,
                  DocumentType = "File",
                };

                // A result is cached only when the retriever reports it as retrieved. A null path
                // is cached only once CheckJumpListFileRetryExceeded(true) returns true; until
                // then the jump list is asked again on later calls.
                if (isRetrieved)
                {
                  if (filePath != null || _recentFileCache.CheckJumpListFileRetryExceeded(true))
                  {
                    _recentFileCache.Cache(application, documentInfo);
                  }
                }

                return documentInfo;
              }
              else
              {
                DocumentInfo documentInfo = new DocumentInfo()
                {
                  DocumentGroupName = documentGroupName,
                  DocumentName = documentName,
                  DocumentType = "File"
                };

                // Without jump list lookup every successful match is cached.
                _recentFileCache.Cache(application, documentInfo);

                return documentInfo;
              }
            }
          }
        }

        return null;
      }
    }

    /// <summary>
    /// Counts matches through the evaluator so a pattern that matched nowhere returns false even
    /// though Replace returned the title unchanged; match.Result expands $1-style references per
    /// match.
    /// </summary>
    private bool ReplaceWindowTitle(string activeWindowTitle, string regexPattern, string replacement, out string result)
    {
      int replacementCount = 0;
      result = Regex.Replace(activeWindowTitle, regexPattern, match =>
      {
        replacementCount++;
        return match.Result(replacement);
      });

      return replacementCount > 0;
    }

    public void Dispose()
    {
      lock (_lock)
      {
        DisposeFileWatcher();
      }
    }

    /// <summary>
    /// Any existing watcher is released first. Exceptions are logged and leave no watcher, so later
    /// edits are not picked up, while the rules themselves still load.
    /// </summary>
    private void SetupFileWatcher()
    {
      try
      {
        DisposeFileWatcher();

        _customTitleFileWatcher = new CustomTitleFileWatcher(_localRulesFilePath!);

        _customTitleFileWatcher.Start();
        _customTitleFileWatcher.Changed += FileWatcherOnChanged;
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
      }
    }

    private void DisposeFileWatcher()
    {
      if (_customTitleFileWatcher != null)
      {
        _customTitleFileWatcher.Stop();
        _customTitleFileWatcher.Changed -= FileWatcherOnChanged;
        _customTitleFileWatcher = null;
      }
    }

    /// <summary>
    /// Only the rules are cleared, not the path, so the existing watcher stays and the next
    /// GetDocument rereads both files.
    /// </summary>
    private void FileWatcherOnChanged(object? sender, EventArgs args)
    {
      lock (_lock)
      {
        _rules = null;
      }
    }

    /// <summary>
    /// A missing file leaves the text empty and yields no rules; any exception is logged and an
    /// empty array returned.
    /// </summary>
    private static RuleEntry[] GetRules(string path)
    {
      try
      {
        string text = "";
        IOHelper.PerformIOActionWithRetry(() =>
        {
          if (System.IO.File.Exists(path))
          {
            text = System.IO.File.ReadAllText(path, System.Text.Encoding.UTF8);
          }
        });

        // Lines starting with ";" are ignored, and a line needs a tab after its first character.
        // Columns are process, group pattern, name pattern, name replacement, group replacement,
        // e.g. "notepad\t(.*) - Notepad" sets only the group pattern, so the name equals the
        // group.
        return text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
          .Where(line => !line.StartsWith(";") && line.IndexOf('\t') > 0)
          .Select(line =>
          {
            string[] parts = line.Split('\t');
            return new RuleEntry()
            {
              ProcessName = parts[0].Trim(),
              GroupPattern = parts[1].Trim(),
              GroupReplacement = GetTrimmedPart(parts, 4),
              NamePattern = GetTrimmedPart(parts, 2),
              NameReplacement = GetTrimmedPart(parts, 3)
            };
          })
          .ToArray();
      }
      catch (Exception ex)
      {
        ApplicationLog.WriteError(ex);
        return new RuleEntry[0];
      }
    }

    /// <summary>
    /// Returns null for a missing column or one that is empty after trimming, so blank columns
    /// count as absent.
    /// </summary>
    internal static string? GetTrimmedPart(string[] parsed, int index)
    {
      if (parsed.Length <= index)
        return null;
      if (parsed[index] is { } part) // !is null
      {
        string? elementTrimmed = part.Trim();

        if (elementTrimmed != null && !string.IsNullOrEmpty(elementTrimmed)) // !is ""
        {
          return elementTrimmed;
        }
      }

      return null;
    }

    /// <summary>
    /// One parsed rule line; null optional columns select the capture-group mode or make the name
    /// equal the group.
    /// </summary>
    private class RuleEntry
    {
      public string ProcessName { get; set; } = "";

      public string GroupPattern { get; set; } = "";

      public string? GroupReplacement { get; set; }

      public string? NamePattern { get; set; }

      public string? NameReplacement { get; set; }
    }
  }
}
