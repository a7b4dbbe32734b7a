/*
 * Reports the active document of a running Inventor process to the tracker. CheckForProcess limits
 * the retriever to processes named Inventor, and GetDocumentInfo reads the active document over
 * COM and remembers the result under the window title. When Inventor answers with the busy error,
 * the remembered result is returned instead. The COM lookup reads ActiveDocument and then FullName
 * by late binding, and releases both COM objects in a finally block. The class attribute sets the
 * document cache option to Never.
 */
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugins.AutoDeskInventor
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Never)]
    public class InventorRetriever : DocumentRetreiverBase
    {
        /// <summary>
        /// The COM busy error, compared as uint because COMException.ErrorCode is a signed int.
        /// </summary>
        private const uint RpcServerCallRetryLater = 0x8001010A;

        /// <summary>
        /// The comparison ignores case, so "inventor" also qualifies.
        /// </summary>
        protected override bool CheckForProcess(ApplicationInfo application) => String.Equals(application.ProcessName, "Inventor", StringComparison.CurrentCultureIgnoreCase);

        /// <summary>
        /// Entries are overwritten on every successful read, null results included, and are never
        /// removed.
        /// </summary>
        private readonly Dictionary<string, DocumentInfo> cachedDocumentNames = new Dictionary<string, DocumentInfo>();

        /// <summary>
        /// Asks the program for its active document; while the program is too busy to answer, the
        /// document this window gave last time is reported again.
        /// </summary>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            try
            {
                var documentInfo = GetAutodeskInventorDocumentInfo();
                // A null result is stored too, so a later busy call for this title reports no
                // document rather than an older one.
                cachedDocumentNames[application.WindowTitle] = documentInfo;
                return documentInfo;
            }
            catch (COMException exception) when ((uint)exception.ErrorCode == RpcServerCallRetryLater)
            {
                // A title with no earlier success yields null; any other COMException reaches the
                // caller.
                return cachedDocumentNames.TryGetValue(application.WindowTitle, out var cached) ? cached : null;
            }
        }

        private DocumentInfo GetAutodeskInventorDocumentInfo()
        {
            object inventorApplication = null;
            dynamic activeDocument = null;

            try
            {
                inventorApplication = MarshalEx.GetActiveObject("Inventor.Application");
                activeDocument = inventorApplication.GetType().InvokeMember("ActiveDocument", BindingFlags.GetProperty, null, inventorApplication, null);
                // If there is no active document, the null-conditional operator leaves fullName
                // null.
                dynamic fullName = activeDocument?.GetType().InvokeMember("FullName", BindingFlags.GetProperty, null, activeDocument, null);
                // No active document, or a null or empty path, such as an unsaved document, reports
                // no document at all.
                if (string.IsNullOrEmpty(fullName))
                {
                    return null;
                }

                // For example, a path ending in \Bracket.ipt gives the group name Bracket.ipt, and
                // the whole path becomes the document name.
                return new DocumentInfo
                {
                    DocumentGroupName = Path.GetFileName(fullName),
                    DocumentName = fullName,
                    DocumentType = "Inventor Application File"
                };
            }
            finally
            {
                // The finally block runs on return and on throw, including the busy error, so the
                // COM references are released in both cases.
                if (activeDocument != null)
                {
                    Marshal.ReleaseComObject(activeDocument);
                }
                if (inventorApplication != null)
                {
                    Marshal.ReleaseComObject(inventorApplication);
                }
            }
        }
    }
}
