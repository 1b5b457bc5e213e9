/*
 * Each Ask builds a fresh PartsHost with default data, asks its DocumentTracker once and returns
 * the document with the host's log. The tests then tell from the log text which retriever ran and
 * how far it got, since every case here gives no document.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Xunit;

public class DocumentRetrieverTests
{
    private static (DocumentInfo document, string log) Ask(string processName, string windowTitle, int? processId = null)
    {
        using var parts = new PartsHost();
        var document = parts.Get<DocumentTracker>().GetDocument(new ApplicationInfo { ProcessName = processName, WindowTitle = windowTitle, ProcessId = processId });
        return (document, parts.Log);
    }

    [Theory]
    [InlineData("WINPROJ")]
    [InlineData("winproj")]
    public void MsProjectRetrieverRunsUpToTheComStepForItsProcess(string processName)
    {
        // The process name is matched in either case, and the retriever reaches its
        // MSProject.Application step, which yields no document here.
        var (document, log) = Ask(processName, "Plan.mpp - Project", 1234);

        Assert.Null(document);
        Assert.Contains("MSProject.Application", log);
    }

    [Fact]
    public void MsProjectRetrieverSkipsOtherProcesses()
    {
        var (document, log) = Ask("notepad", "x.txt - Notepad");

        Assert.Null(document);
        Assert.DoesNotContain("MSProject.Application", log);
    }

    [Fact]
    public void AcrobatRetrieverFailsAtItsHiddenLookUpAndTheNextRetrieverIsAsked()
    {
        // The Acrobat failure is logged rather than thrown, and the tracker still returns null
        // after asking the rest.
        var (document, log) = Ask("AcroRd32", "x.pdf - Adobe Acrobat Reader");

        Assert.Null(document);
        Assert.Contains("NotSupportedException", log);
    }
}
