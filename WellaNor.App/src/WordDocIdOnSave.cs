using Lornetec.HttpListener.Create.Controllers;
using log4net;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DocumentPart = Lornetec.HttpListener.Create.Services.DocumentPart;
using DocumentPartContent = Lornetec.HttpListener.Create.Services.DocumentPartContent;
using OpenDocIdStamp = Lornetec.HttpListener.Create.Services.OpenDocIdStamp;

namespace WellaNor.App
{
    /// <summary>
    /// Keeps the DocID content controls of the documents open in Word in step with what DWD says when a document is
    /// saved, and hides those controls while a document is printed.
    /// </summary>
    /// <remarks>
    /// On <c>DocumentBeforeSave</c> DWD is asked for the document's DocID stamp, and every DocID control whose text
    /// differs from it is rewritten, together with the custom document properties the stamp carries. The writing is
    /// done with revision tracking turned off, so that it does not show up as a change made by the user.
    /// </remarks>
    internal sealed partial class WordDocIdOnSave : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(WordDocIdOnSave));
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(3);
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

        private const string TagName = "lornetec:docid";
        private const int PropertyTypeString = 4;

        private readonly Func<DocIdRequest, CancellationToken, System.Threading.Tasks.Task<OpenDocIdStamp>> findDocIdStamp;
        private readonly Action<OpenDocIdStamp> trackDocIdStamp;
        private readonly Func<bool> discovery;
        private readonly Dictionary<int, Application> applications = new Dictionary<int, Application>();
        private readonly ManualResetEventSlim stopping = new ManualResetEventSlim();
        private readonly Thread thread;
        private int joined;

        /// <param name="find">
        /// Asks DWD for the DocID stamp of a document, given its path and its Matter, Template and Library IDs.
        /// </param>
        /// <param name="updated">
        /// Called with each stamp that has been written to the document's controls, so that the caller can track the
        /// stamps it has seen.
        /// </param>
        /// <param name="on">
        /// Whether updating DocIDs is currently turned on.
        /// </param>
        public WordDocIdOnSave(Func<DocIdRequest, CancellationToken, System.Threading.Tasks.Task<OpenDocIdStamp>> find,
                               Action<OpenDocIdStamp> updated,
                               Func<bool> on)
        {
            findDocIdStamp = find;
            trackDocIdStamp = updated;
            discovery = on;
            thread = new Thread(Discover) {IsBackground = true, Name = "Create DocID on save"};
            // Word is reached through COM from this thread, so it is given an apartment
            // explicitly. Being a background thread, it doesn't keep the process alive.
            thread.SetApartmentState(ApartmentState.MTA);
        }

        public void Start()
        {
            thread.Start();
        }

        internal int Joined => Volatile.Read(ref joined);

        public void Dispose()
        {
            stopping.Set();
            // Dispose waits at most 5 s for the polling thread.
            if (thread.Join(TimeSpan.FromSeconds(5)))
            {
                stopping.Dispose();
            }
        }

        private void Discover()
        {
            // Wait returns true only once Dispose has set the event, which ends the loop.
            // Otherwise it polls once a second, and a failed pass is logged without stopping the
            // thread.
            while (!stopping.Wait(PollInterval))
            {
                try
                {
                    if (discovery())
                    {
                        LookForWord();
                    }
                    PruneApplications();
                }
                catch (Exception e)
                {
                    Log.Warn("Looking for Word failed", e);
                }
            }

            // The Application references are released on the thread that used them, once polling
            // has stopped.
            foreach (var application in applications.Values)
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(application);
            }
        }

        private void PruneApplications()
        {
            // ToList takes a copy of the keys first, because removing entries from the dictionary
            // while enumerating it would throw.
            foreach (var pid in applications.Keys.Where(pid => !ProcessIsRunning(pid)).ToList())
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(applications[pid]);
                applications.Remove(pid);
            }
        }

        /// <summary>
        /// saveAsUi and cancel are left untouched, so this handler never stops or changes a save.
        /// </summary>
        private void OnDocumentBeforeSave(Document document, ref bool saveAsUi, ref bool cancel)
        {
            StampBeforeSave(document);
        }

        private void StampBeforeSave(Document document)
        {
            if (!discovery())
            {
                return;
            }

            var timer = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var controls = DocIdControls(document);
                // When there is no DocID control, DWD isn't asked at all and the save isn't
                // delayed.
                if (controls.Count == 0)
                {
                    return;
                }

                // The document is looked up by its path and by the Matter, Library and Template IDs read from its
                // properties, when they are present.
                var content = Properties(document);
                using (var timeout = new CancellationTokenSource(RequestTimeout))
                {
                    // The token asks the lookup to give up after RequestTimeout (3 s), and
                    // WaitAsync stops waiting at the same point even if the lookup ignores the
                    // token. A save is therefore held up for about 3 s at most, and a timeout
                    // lands in the catch below, so the document is saved unchanged.
                    var stamp = findDocIdStamp(
                        new DocIdRequest(document.FullName, content?.MatterId, content?.TemplateId, content?.LibraryId),
                        timeout.Token)
                        .WaitAsync(RequestTimeout)
                        .GetAwaiter()
                        .GetResult();
                    var wire = stamp.Stamp;
                    if (wire is null)
                    {
                        // DWD didn't hand one over for this document, so it is saved as it is.
                        Log.Info("DocID left as it was on save: " + stamp.Outcome);
                        return;
                    }

                    // Only the controls that don't already show the stamp's text are rewritten.
                    var controlsForThisStamp = controls.Where(control => control.Range.Text != wire.Text).ToList();
                    if (controlsForThisStamp.Count == 0)
                    {
                        return;
                    }

                    WithoutTrackingRevisions(document, () =>
                    {
                        foreach (var docIdControl in controlsForThisStamp)
                        {
                            SetContent(docIdControl, wire.Text);
                        }

                        SetCustomProperties(document, wire.Properties);
                    });
                    // The stamp is passed on only after the controls and properties have been
                    // written without error.
                    trackDocIdStamp(stamp);

                    Log.Info($"DocID updated on save in {controlsForThisStamp.Count} place(s), {timer.ElapsedMilliseconds} ms");
                }
            }
            catch (Exception e)
            {
                Log.Warn($"DocID not updated on save after {timer.ElapsedMilliseconds} ms", e);
            }
        }

        private void HideForPrint(Application application, Document document)
        {
            if (!discovery())
            {
                return;
            }

            try
            {
                var controls = DocIdControls(document);
                if (controls.Count == 0)
                {
                    return;
                }

                // Hiding the controls is a formatting change that leaves the document marked as
                // changed. The flag is taken now so that printing alone doesn't leave an unsaved
                // document behind.
                var savedBefore = document.Saved;

                // For the duration of the print the controls are hidden, so that they are not printed. They are shown
                // again, and the document's saved state put back, once Word has finished printing in the background.
                WithoutTrackingRevisions(document, () => controls.ForEach(control => control.Range.Font.Hidden = 1));

                // Showing the controls again is left to its own thread so that this handler
                // returns and the print can go ahead with the controls hidden.
                var thread = new Thread(() => ShowAfter(application, document, savedBefore)) {IsBackground = true, Name = "Create DocID after print"};
                thread.SetApartmentState(ApartmentState.MTA);
                thread.Start();
            }
            catch (Exception e)
            {
                Log.Warn("DocID not hidden for print", e);
            }
        }

        private static void ShowAfter(Application application, Document document, bool savedBefore)
        {
            // Word may still be printing in the background, so wait for it, for up to a minute, before showing the controls again.
            Thread.Sleep(TimeSpan.FromSeconds(1.5));
            // After the first 1.5 s, up to 120 polls 500 ms apart allow about 60 s more. When the
            // wait runs out, the controls are shown anyway.
            for (var i = 0; i < 120; i++)
            {
                try
                {
                    if (application.BackgroundPrintingStatus == 0)
                    {
                        break;
                    }
                }
                catch (System.Runtime.InteropServices.COMException)
                {
                }
                Thread.Sleep(500);
            }

            try
            {
                WithoutTrackingRevisions(document, () => DocIdControls(document).ForEach(control => control.Range.Font.Hidden = 0));
                // This puts back the flag taken before hiding, so that the hide and show pair
                // doesn't count as an edit.
                document.Saved = savedBefore;
            }
            catch (Exception e)
            {
                Log.Warn("DocID not shown again after print", e);
            }
        }

        /// <summary>
        /// All the DocID content controls in a document \u2014 in its main story and in any headers, footers, footnotes etc.
        /// </summary>
        private static List<ContentControl> DocIdControls(Document document)
        {
            var found = new List<ContentControl>();
            foreach (Microsoft.Office.Interop.Word.Range story in document.StoryRanges)
            {
                // A story can hold several ranges, such as the headers of different sections.
                // NextStoryRange walks them until it returns null.
                for (Microsoft.Office.Interop.Word.Range range = story; range != null; range = range.NextStoryRange)
                {
                    // The controls are recognised by their tag, not by their title.
                    foreach (ContentControl control in range.ContentControls)
                    {
                        // The tag must match exactly, including case.
                        if (control.Tag == TagName)
                        {
                            found.Add(control);
                        }
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Does <paramref name="action"/> with the document's "track changes" turned off \u2014 so that the writing it
        /// involves isn't marked as a change in the document \u2014 and puts the option back afterwards.
        /// </summary>
        private static void WithoutTrackingRevisions(Document document, Action action)
        {
            var wasTracking = document.TrackRevisions;
            document.TrackRevisions = false;
            try
            {
                action();
            }
            finally
            {
                // Track changes is put back even when the action throws.
                document.TrackRevisions = wasTracking;
            }
        }

        private static void SetContent(ContentControl control, string text)
        {
            var wasLocked = control.LockContents;
            control.LockContents = false;
            // A control with locked contents can't have its text replaced, so the lock is lifted
            // only for this write and then set back to what it was.
            control.Range.Text = text;
            control.LockContents = wasLocked;
        }

        private static void SetCustomProperties(Document document, IReadOnlyDictionary<string, string> properties)
        {
            // Each property is looked up by name first: one that exists is changed only if its value differs, one
            // that doesn't is added.
            dynamic custom = document.CustomDocumentProperties;
            foreach (var (name, value) in properties)
            {
                var property = Property(custom, name);
                if (property is not null)
                {
                    // A property is written only when its value differs, so an unchanged stamp
                    // causes no write.
                    if (Convert.ToString(property.Value) != value)
                    {
                        property.Value = value;
                    }
                }
                else
                {
                    // The property is added as a string that isn't linked to document content.
                    custom.Add(name, false, PropertyTypeString, value);
                }
            }
        }

        private static dynamic? Property(dynamic properties, string name)
        {
            foreach (var property in properties)
            {
                if ((string)property.Name == name)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// The Create content of a document: read from its custom document properties first and, failing that, from
        /// its Create custom XML parts, the v2 namespace before the v1 one.
        /// </summary>
        private static DocumentPartContent? Properties(Document document)
        {
            var properties = new Dictionary<string, string>(StringComparer.Ordinal);
            dynamic custom = document.CustomDocumentProperties;
            foreach (dynamic property in custom)
            {
                // A property with no value is read as an empty string.
                properties[(string)property.Name] = Convert.ToString(property.Value) ?? string.Empty;
            }

            // A stamp from the custom properties wins over any XML part. Among the parts, the
            // first one that parses wins, with v2 tried before v1.
            var content = DocumentPart.FromChunks(properties);
            if (content is not null)
            {
                return content;
            }

            foreach (var partNamespace in new[] {"urn:lornetec:create:document:v2", "urn:lornetec:create:document:v1"})
            {
                foreach (dynamic part in document.CustomXMLParts.SelectByNamespace(partNamespace))
                {
                    var documentPart = DocumentPart.Parse((string)part.XML);
                    if (documentPart is not null)
                    {
                        return documentPart;
                    }
                }
            }
            return null;
        }

        private static bool ProcessIsRunning(int id)
        {
            try
            {
                // GetProcessById throws ArgumentException when no process has this ID, and that is
                // reported as not running.
                using var process = System.Diagnostics.Process.GetProcessById(id);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
