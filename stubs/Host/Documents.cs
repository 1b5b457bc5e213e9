// Stand-in of the host's document tracking: the types that the document retrievers use, and the
// tracker's document step that asks the registered retrievers in call order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentName { get; set; }
        public string DocumentGroupName { get; set; }
        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption { None, Off, FullCacheWithData }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);

        public DocumentInfo GetDocument(ApplicationInfo application)
            => CheckForProcess(application) ? GetDocumentInfo(application) : null;
    }

    /// <summary>The tracker's document step: the first document that a retriever gives, asked in call order.</summary>
    public class DocumentTracker
    {
        public IDocumentRetreiver[] Retreivers { get; }

        public DocumentTracker(IEnumerable<IDocumentRetreiver> retreivers)
        {
            Retreivers = retreivers
                .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
                .ToArray();
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            foreach (var retreiver in Retreivers)
            {
                try
                {
                    var document = retreiver.GetDocument(application);
                    if (document != null)
                        return document;
                }
                catch (Exception e)
                {
                    ApplicationLog.WriteError(e);
                }
            }
            return null;
        }
    }
}
