/*
 * Tests for the custom-title plug-in. Each test starts a host whose data folder already holds
 * rules before the plug-ins load, then asks it for the document of a made-up window. Rules are
 * tab-separated lines whose first field is a process name. The tests check where the rules file
 * ends up and how local rules combine with a common file beside the test binaries. They also check
 * that an edited file is reloaded and that recent files are looked up in jump-list files.
 */
using System.Text;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

namespace Tests;

public class CustomTitleTests
{
    private const string RulesFile = "ManicTime-customtitle.rules";

    /// <summary>
    /// Where the tests expect the plug-in to keep its own copy of the rules, under the host's data
    /// folder.
    /// </summary>
    private static string LocalRules(HostFixture host) => Path.Combine(host.DataDir, "Plugins", "Plugins.CustomTitle", RulesFile);

    /// <summary>
    /// Writes the rules under the old name straight into the data folder, so the plug-in finds them
    /// when it starts.
    /// </summary>
    private static HostFixture StartWithRules(string rules) =>
        HostFixture.Start(dir => File.WriteAllText(Path.Combine(dir, Const.SettingParentKey), rules));

    [Fact]
    public void StartMovesTheOldRulesFileOrMakesTheDefaultOne()
    {
        // Custom rules under the old name are expected to be moved to the local path unchanged,
        // and the old file removed.
        using (var moved = StartWithRules("notepad\t(.*)"))
        {
            Assert.Equal("notepad\t(.*)", File.ReadAllText(LocalRules(moved)));
            Assert.False(File.Exists(Path.Combine(moved.DataDir, Const.SettingParentKey)));
        }
        // Old rules equal to the default text are still expected to be removed from the old place.
        using (var defaultOnly = StartWithRules(Resource.DefaultString))
            Assert.False(File.Exists(Path.Combine(defaultOnly.DataDir, Const.SettingParentKey)));
        // With no old file at all, the default rules are expected to be written to the local path.
        using (var fresh = new HostFixture())
            Assert.Equal(Resource.DefaultString, File.ReadAllText(LocalRules(fresh)));
    }

    [Fact]
    public void RulesGiveTheDocument()
    {
        // A common rules file next to the test binaries, read along with the local rules; the
        // finally block deletes it so no other test sees it.
        var common = Path.Combine(AppContext.BaseDirectory, RulesFile);
        File.WriteAllText(common, "notepad\t(.*) - Notepad\nword\t(.*) - Word\nempty\t(.*) - Empty\n");
        try
        {
            // The local rules mix a line starting with ";", a notepad rule with extra fields, an
            // empty-capture rule, two paint rules and a line with no tab, which the start is
            // expected to survive.
            using var host = StartWithRules(string.Join(Environment.NewLine,
                "; notepad\t(x)",
                "notepad\t(.*) - Notepad\t(.*) - Notepad\t$1 (edited)",
                "empty\t()x",
                "paint\tnever\t\t\tG",
                "paint\t(.*)\t \t",
                "no tab here"));

            var document = host.Document("notepad", 10, "report.txt - Notepad");
            // The local notepad rule wins over the common one: its first capture gives the group,
            // "$1 (edited)" builds the name, and the type is expected to be File.
            Assert.Equal(("report.txt", "report.txt (edited)", "File"), (document?.DocumentGroupName, document?.DocumentName, document?.DocumentType));
            // Process names match regardless of case: "WORD" is handled by the common word rule.
            Assert.Equal("report.txt", host.Document("WORD", 11, "report.txt - Word")?.DocumentName);
            // The local rule's capture is empty, so the expected group "x" is what the common
            // rule's capture gives.
            Assert.Equal("x", host.Document("empty", 12, "x - Empty")?.DocumentGroupName);
            // The first paint rule doesn't match "pic"; the second leaves its name field blank,
            // and the name is expected to equal the group.
            Assert.Equal(("pic", "pic"), (host.Document("paint", 13, "pic")?.DocumentGroupName, host.Document("paint", 13, "pic")?.DocumentName));
            // No rule names calc, so there is no document.
            Assert.Null(host.Document("calc", 14, "x"));
        }
        finally
        {
            File.Delete(common);
        }
    }

    [Fact]
    public void EditedRulesApplyWithoutRestart()
    {
        using var host = StartWithRules("notepad\t(.*) - Notepad");
        Assert.Equal("a.txt", host.Document("notepad", 10, "a.txt - Notepad")?.DocumentName);

        // The rules are rewritten in place while the host keeps running.
        File.WriteAllText(LocalRules(host), "notepad\t(.*)\\.txt - Notepad");
        // Another window each time: a window's document is cached for that window.
        var window = 11;
        // Polls because the edited file is picked up asynchronously; only an answer whose name is
        // the new capture "a" (from "a.txt") ends the loop.
        Assert.Equal("a", HostFixture.Eventually(() => host.Document("notepad", window++, "a.txt - Notepad") is { DocumentName: "a" } d ? d.DocumentName : null));
    }

    [Fact]
    public void RecentFileComesFromTheJumpLists()
    {
        // XDG_CONFIG_HOME is pointed at this folder below, so the plug-in looks for jump lists
        // under it.
        var config = Directory.CreateTempSubdirectory("config").FullName;
        var folder = Path.Combine(config, @"Microsoft\Windows\Recent\AutomaticDestinations");
        Directory.CreateDirectory(folder);
        // Of the three entries, the .bak one is newest but has another file name, and the old one
        // is older than the docs one, so the docs path is expected to win.
        WriteJumpList(Path.Combine(folder, "1b4dd67f29cb1962.automaticDestinations-ms"),
            ("/home/u/old/report.txt", DateTime.UtcNow.AddDays(-2)), ("/home/u/docs/report.txt", DateTime.UtcNow.AddHours(-1)),
            ("/home/u/docs/report.txt.bak", DateTime.UtcNow));
        var oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            using var host = StartWithRules("notepad\t(.*) - Notepad");
            // Recent-file lookup stays off unless this setting is turned on.
            host.Host.Settings.Set(Const.EnableRetriveActiveDocumentKey, "true");

            Assert.Equal("/home/u/docs/report.txt", host.Document("notepad", 10, "report.txt - Notepad")?.DocumentName);
            // Same window id with another title: no jump-list entry matches other.txt, so the name
            // is just the title's capture.
            Assert.Equal("other.txt", host.Document("notepad", 10, "other.txt - Notepad")?.DocumentName);
        }
        finally
        {
            // The variable is process-wide, so it is restored and the folder removed even when an
            // assertion fails.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(config, true);
        }
    }

    [Theory]
    [InlineData("report.txt", true)]
    [InlineData("REPORT.txt@peg", true)]
    [InlineData("report.txt@a@b", false)]
    [InlineData("report.txt.bak", false)]
    [InlineData("", false)]
    public void JumpListPathMatchesTheNameWithOnePegAtMost(string entry, bool matches) =>
        Assert.Equal(matches, JumpListRecentFileRetriever.IsJumpListPathMatch(entry, "report.txt"));

    [Fact]
    public void RecentFileCacheKeepsOneWindowAndCountsRetries()
    {
        var cache = new RecentFileCache();
        var window = new ApplicationInfo { ProcessName = "notepad", ProcessId = 1, WindowTitle = "a", WindowHandle = 7 };
        var document = new DocumentInfo { DocumentName = "a" };
        cache.Cache(window, document);

        // The same window gets back the cached document.
        Assert.Same(document, cache.GetOrClearFromCache(window));
        // Another handle finds nothing and clears the cache, so the first window then finds
        // nothing either.
        Assert.Null(cache.GetOrClearFromCache(new ApplicationInfo { ProcessName = "notepad", ProcessId = 1, WindowTitle = "a", WindowHandle = 8 }));
        Assert.Null(cache.GetOrClearFromCache(window));

        // The first seven retry checks report not exceeded; the eighth reports exceeded.
        for (var i = 0; i < 7; i++)
            Assert.False(cache.CheckJumpListFileRetryExceeded());
        Assert.True(cache.CheckJumpListFileRetryExceeded());
    }

    /// <summary>An automatic-destinations file as Windows writes it: a DestList stream of version 4.</summary>
    private static void WriteJumpList(string path, params (string Path, DateTime Modified)[] entries)
    {
        using var root = RootStorage.Create(path);
        using var stream = root.CreateStream("DestList");
        using var writer = new BinaryWriter(stream, Encoding.Unicode);
        // Header: the version, the entry count, then 24 zero bytes.
        writer.Write(4);
        writer.Write(entries.Length);
        writer.Write(new byte[24]);
        foreach (var entry in entries)
        {
            var fixedPart = new byte[130];
            // Each entry's time goes in as a UTC FILETIME at offset 100 of the 130-byte fixed
            // part; the path's length in UTF-16 chars goes at offset 128.
            BitConverter.GetBytes(entry.Modified.ToFileTimeUtc()).CopyTo(fixedPart, 100);
            BitConverter.GetBytes((ushort)entry.Path.Length).CopyTo(fixedPart, 128);
            writer.Write(fixedPart);
            // The path follows as UTF-16 chars, because the writer uses Encoding.Unicode, then
            // four zero bytes.
            writer.Write(entry.Path.ToCharArray());
            writer.Write(0);
        }
    }
}
