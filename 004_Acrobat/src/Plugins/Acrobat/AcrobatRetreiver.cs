/*
 * Reports which document a tracked application is showing by asking a COM automation object for
 * the active document's path. CheckForProcess accepts applications by process name.
 * GetDocumentInfo answers from a one-entry cache keyed by window title and calls FetchDocument
 * only when the title changes. FetchDocument walks a chain of late-bound COM calls down to a path
 * value, reshapes it, and builds a DocumentInfo. It returns null when no document is active, the
 * prefix does not match, or any step throws.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Acrobat
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.FullCacheWithData)]
    public class AcrobatRetreiver : DocumentRetreiverBase
    {
        private string _lastWindowTitle;
        private DocumentInfo _lastDocument;
        protected override bool CheckForProcess(ApplicationInfo application)
            => string.Equals(application.ProcessName, StringTable.GetString(28625), (StringComparison)ResourceArrays.GetInt32(0));
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            // The same title is taken to mean the same document, so the COM round-trip is skipped.
            // A cached null is reused as well. On the first call a null title equals the unset
            // field, so null comes back without fetching.
            if (_lastWindowTitle == application.WindowTitle)
                return _lastDocument;

            _lastDocument = FetchDocument();
            _lastWindowTitle = application.WindowTitle;

            return _lastDocument;
        }
        private DocumentInfo FetchDocument()
        {
            // These are declared outside the try so the finally block can release whichever COM
            // objects were obtained before a failure or an early return.
            object acroApp = null;
            object acroAvDoc = null;
            object pdDoc = null;
            object data = null;
            try
            {
                acroApp = Activator.CreateInstance(
                    Type.GetTypeFromProgID(StringTable.GetString(28649)));
                // Each step invokes a member by name on the object from the previous step; only
                // the final call uses a different binding-flags entry.
                acroAvDoc = Call(acroApp, StringTable.GetString(28644), (BindingFlags)ResourceArrays.GetInt32(1), null);
                if (acroAvDoc == null)
                {
                    // No active document: log it and return null. The finally block still releases
                    // acroApp.
                    ApplicationLog.WriteInfo(StringTable.GetString(28659));
                    return null;
                }

                pdDoc = Call(acroAvDoc, StringTable.GetString(28438), (BindingFlags)ResourceArrays.GetInt32(1), null);
                data = Call(pdDoc, StringTable.GetString(28449), (BindingFlags)ResourceArrays.GetInt32(1), null);
                var value = Call(data, StringTable.GetString(28477), (BindingFlags)ResourceArrays.GetInt32(2), null);
                if (value != null)
                {
                    var path = value.ToString();
                    // Only values starting with the table prefix produce a document; all others
                    // fall through to the final return null.
                    if (path.StartsWith(StringTable.GetString(28464)))
                    {
                        // Rebuilds the path from a slice of the original, a table string and the
                        // tail from a table offset, then swaps one character for another. The
                        // positions and characters all come from ResourceArrays.
                        path = path.Substring(ResourceArrays.GetInt32(3), ResourceArrays.GetInt32(3))
                               + StringTable.GetString(28466)
                               + path.Substring(ResourceArrays.GetInt32(4));
                        path = path.Replace((char)ResourceArrays.GetInt32(5), (char)ResourceArrays.GetInt32(6));
                        return new DocumentInfo
                        {
                            DocumentGroupName = Path.GetFileName(path),
                            DocumentName = path,
                            DocumentType = StringTable.GetString(28468)
                        };
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged and swallowed, so callers only ever see null on failure.
                ApplicationLog.WriteError(e);
            }
            finally
            {
                // Releases run in reverse order of acquisition. The returns inside try still pass
                // through here.
                if (data != null)
                    Marshal.ReleaseComObject(data);

                if (pdDoc != null)
                    Marshal.ReleaseComObject(pdDoc);

                if (acroAvDoc != null)
                    Marshal.ReleaseComObject(acroAvDoc);

                if (acroApp != null)
                    Marshal.ReleaseComObject(acroApp);
            }

            return null;
        }
        /// <summary>
        /// Uses Type.InvokeMember for late binding. A null obj throws NullReferenceException, which
        /// FetchDocument's catch turns into a null result.
        /// </summary>
        private static object Call(object obj, string method, BindingFlags flags, params object[] args)
            => obj.GetType().InvokeMember(method, flags, null, obj, args);
    }
}
