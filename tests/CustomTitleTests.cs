/*
 * Tests the custom-title document retriever through a PartsHost: rule lines that turn a process
 * name and window title into a document, the default rules written on start, the move of an old
 * CSV rules file, edits picked up while running, and the jump-list look-up that puts a full path
 * in the document name. Each test builds its own host, and Prepare fills the host's data folder
 * through the callback the host is given. JumpListParts also points the process-wide
 * XDG_CONFIG_HOME into that folder, and Dispose restores it after each test.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Finkit.ManicTime.Shared.AppSettings;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using OpenMcdf;
using Plugins.CustomTitle;
using Xunit;

public class CustomTitleTests : IDisposable
{
    /// <summary>
    /// This is saved when the instance is built; xUnit makes a new instance for each test, so
    /// Dispose undoes each test's change.
    /// </summary>
    private readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);

    /// <summary>
    /// Each line has tab-separated fields: the process, a title pattern whose first capture is the
    /// group, then optionally a name pattern and replacements for group and name. The chrome line
    /// turns "Issue 3 - Tracker - Google Chrome" into group $2 "Tracker" and name $1 "Issue 3". The
    /// last two lines give nothing: one is a comment and the other has a space where a tab belongs.
    /// </summary>
    private const string Rules = "# my rules\n" +
        "winword\t^(.+\\.docx) - Word$\n" +
        "chrome\t^(.+) - (.+) - Google Chrome$\t^(.+) - (.+) - Google Chrome$\t$2\t$1\n" +
        "excel\t^(.+\\.xlsx)\t^(.+)\\.xlsx\n" +
        "#notepad\t^(.+) - Notepad$\n" +
        "notepad ^(.+) - Notepad$\n";

    private static string LocalRules(string dataDir) => Path.Combine(dataDir, "Plugins", "Plugins.CustomTitle", "Rules.txt");

    /// <summary>
    /// The returned callback writes the rules at the plugin's local path and a settings.json, so
    /// the plugin finds them instead of writing its defaults.
    /// </summary>
    private static Action<string> Prepare(string rules, string settings = "{}") => dataDir =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LocalRules(dataDir)));
        File.WriteAllText(LocalRules(dataDir), rules);
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), settings);
    };

    /// <summary>
    /// The default process id is 7; the cache test passes 8 to get a look-up that process 7's
    /// cached result does not answer.
    /// </summary>
    private static DocumentInfo Ask(PartsHost parts, string processName, string windowTitle, int processId = 7)
        => parts.Get<DocumentTracker>().GetDocument(new ApplicationInfo { ProcessName = processName, WindowTitle = windowTitle, ProcessId = processId });

    [Fact]
    public void PluginStartWritesTheDefaultRulesOnceAndFollowsEnablePlugin()
    {
        using (var parts = new PartsHost())
        {
            // With no prepared rules, the plugin writes its default text, and the jump-list
            // retriever starts off and follows each change of EnablePlugin.
            Assert.Equal(Resource.DefaultRulesText, File.ReadAllText(LocalRules(parts.DataDir)));
            var jumpList = parts.Get<JumpListRecentFileRetriever>();
            Assert.False(jumpList.IsEnabled);
            parts.Get<GlobalAppSettings>().Set(nameof(Settings.EnablePlugin), true);
            Assert.True(jumpList.IsEnabled);
            parts.Get<GlobalAppSettings>().Set(nameof(Settings.EnablePlugin), false);
            Assert.False(jumpList.IsEnabled);
        }
        using (var parts = new PartsHost(Prepare(Rules)))
            Assert.Equal(Rules, File.ReadAllText(LocalRules(parts.DataDir)));
    }

    [Fact]
    public void RulesTurnATitleIntoADocumentAndAnEditTakesEffectWhileRunning()
    {
        using var parts = new PartsHost(Prepare(Rules));
        var document = Ask(parts, "WINWORD", "Report.docx - Word");
        Assert.Equal(("Custom", "Report.docx", "Report.docx"), (document.DocumentType, document.DocumentGroupName, document.DocumentName));
        Assert.Null(Ask(parts, "notepad", "x.txt - Notepad"));

        File.AppendAllText(LocalRules(parts.DataDir), "notepad\t^(.+) - Notepad$\n");
        // The edit is not seen at once, so the test polls up to 50 times at 100 ms, about five
        // seconds, before failing.
        for (var i = 0; i < 50 && document?.DocumentGroupName != "x.txt"; i++)
        {
            Thread.Sleep(100);
            document = Ask(parts, "notepad", "x.txt - Notepad");
        }
        Assert.Equal("x.txt", document?.DocumentGroupName);
    }

    [Theory]
    [InlineData("chrome", "Issue 3 - Tracker - Google Chrome", "Tracker", "Issue 3")] // replacement columns
    [InlineData("chrome", "New Tab - Google Chrome", null, null)] // a replacement pattern that does not match
    [InlineData("excel", "Book.xlsx", "Book.xlsx", "Book")] // capture groups
    [InlineData("winword", "Report.docx - Word", "Report.docx", "Report.docx")] // no name pattern
    [InlineData("notepad", "x.txt - Notepad", null, null)] // a comment line and a line without a tab
    public void RuleBranches(string processName, string windowTitle, string group, string name)
    {
        using var parts = new PartsHost(Prepare(Rules));
        var document = Ask(parts, processName, windowTitle);
        Assert.Equal((group, name), (document?.DocumentGroupName, document?.DocumentName));
    }

    [Theory]
    [InlineData("default", null, "default", false)] // the old default text is dropped
    [InlineData("old", null, "old", false)] // moved in place of the new default file
    [InlineData("old", "mine", "mine", true)] // an edited local file is kept, and the old one too
    public void OldLocalRulesFile(string old, string local, string expectedLocal, bool oldKept)
    {
        // A row can name the plugin's default rules text as "default".
        string Text(string s) => s == "default" ? Resource.DefaultRulesText : s;
        var oldFile = "";
        using var parts = new PartsHost(dataDir =>
        {
            if (local != null)
                Prepare(Text(local))(dataDir);
            // oldFile is captured so the check after start-up can tell whether the file was moved,
            // deleted or kept.
            File.WriteAllText(oldFile = Path.Combine(dataDir, "CustomTitleRules_Local.csv"), Text(old));
        });
        Assert.Equal(Text(expectedLocal), File.ReadAllText(LocalRules(parts.DataDir)));
        Assert.Equal(oldKept, File.Exists(oldFile));
    }

    [Fact]
    public void JumpListPutsTheFullPathInTheDocumentName()
    {
        using var parts = JumpListParts(out var list);
        WriteJumpList(list, @"C:\Users\me\Other.docx");
        Assert.Equal("Report.docx", Ask(parts, "winword", "Report.docx - Word").DocumentName);

        // There are two Report.docx entries, and the later one, which has the newer time, is
        // expected.
        WriteJumpList(list, @"C:\Old\Report.docx", @"C:\Users\me\Report.docx", @"C:\Users\me\Other.docx");
        Assert.Equal(@"C:\Users\me\Report.docx", Ask(parts, "winword", "Report.docx - Word").DocumentName);
    }

    [Fact]
    public void AfterAFewLookUpsWithoutAPathTheDocumentIsCachedWithoutOne()
    {
        using var parts = JumpListParts(out var list);
        // No jump-list file exists yet, so the name falls back to the title and
        // DirectoryNotFoundException is logged.
        Assert.Equal("Report.docx", Ask(parts, "winword", "Report.docx - Word").DocumentName);
        Assert.Contains("DirectoryNotFoundException", parts.Log);

        WriteJumpList(list, @"C:\Users\me\Other.docx");
        // Counting the first, five look-ups for process 7 find no path; after that a path in the
        // list is ignored for process 7, while process 8 still finds it.
        for (var i = 0; i < 4; i++)
            Ask(parts, "winword", "Report.docx - Word");
        WriteJumpList(list, @"C:\Users\me\Report.docx");
        Assert.Equal("Report.docx", Ask(parts, "winword", "Report.docx - Word").DocumentName);
        Assert.Equal(@"C:\Users\me\Report.docx", Ask(parts, "winword", "Report.docx - Word", 8).DocumentName);
    }

    /// <summary>The parts with EnablePlugin on and the jump lists in a data-folder subfolder (ApplicationData through XDG_CONFIG_HOME).</summary>
    private static PartsHost JumpListParts(out string list)
    {
        string config = null;
        var parts = new PartsHost(dataDir =>
        {
            Prepare(Rules, "{\"EnablePlugin\": true}")(dataDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config = Directory.CreateDirectory(Path.Combine(dataDir, "config")).FullName);
        });
        list = Path.Combine(config, "Microsoft", "Windows", "Recent", "AutomaticDestinations", "1b4dd67f29cb1962.automaticDestinations-ms");
        return parts;
    }

    /// <summary>Writes a jump list: a compound file whose DestList stream (version 4) holds the paths, the last one used last.</summary>
    internal static void WriteJumpList(string file, params string[] paths)
    {
        // The layout is a 32-byte header (version, count, zeros), then for each path 100 zero
        // bytes, a UTC file time, an int of -1, 16 zero bytes, the character count, the UTF-16
        // characters and four zero bytes. Entry i is i days newer than entry 0.
        var data = new MemoryStream();
        var writer = new BinaryWriter(data, Encoding.Unicode);
        writer.Write(4);
        writer.Write(paths.Length);
        writer.Write(new byte[24]);
        for (var i = 0; i < paths.Length; i++)
        {
            writer.Write(new byte[100]);
            writer.Write(new DateTime(2026, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc).ToFileTimeUtc());
            writer.Write(-1);
            writer.Write(new byte[16]);
            writer.Write((ushort)paths[i].Length);
            writer.Write(paths[i].ToCharArray());
            writer.Write(0);
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Any earlier list is deleted first, so each call writes a new compound file.
        File.Delete(file);
        using var root = RootStorage.Create(file);
        using var stream = root.CreateStream("DestList");
        stream.Write(data.ToArray());
    }
}
