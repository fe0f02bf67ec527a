using Microsoft.Office.Interop.Word;

namespace WellaNor.App
{
    /// <summary>The other half of WordDocIdOnSave: joining each copy of Word as it starts.</summary>
    internal sealed partial class WordDocIdOnSave
    {
        /// <summary>
        ///     Hooks the save and print events of each running Word not joined yet; a copy already
        ///     joined is let go again.
        /// </summary>
        private void LookForWord()
        {
            foreach (var (pid, application) in WordInstances.Running())
            {
                if (applications.ContainsKey(pid))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(application);
                    continue;
                }

                application.DocumentBeforeSave += OnDocumentBeforeSave;
                application.DocumentBeforePrint += (Document document, ref bool cancel) => HideForPrint(application, document);
                applications[pid] = application;
                Interlocked.Increment(ref joined);
                Log.Info($"Joined Word (process {pid}) for DocIDs on save");
            }
        }
    }
}
