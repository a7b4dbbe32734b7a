// Plain stand-in for the host application's document tracking API: the window being tracked, the
// document a retriever finds for it, and the host's document cache. Not the host's own code.
using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    /// <summary>The foreground window: its process and title.</summary>
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public int? ProcessId { get; set; }
        public string WindowTitle { get; set; }
        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    public static class DocumentType
    {
        public const string File = "File";
    }

    /// <summary>How the host may cache the documents a retriever returns.</summary>
    public enum DocumentCacheOption
    {
        AlwaysRetrieve,
        Never,
        NoCache,
        CacheFileWithJumpListOnly
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        /// <summary>Retrievers are asked in ascending call order.</summary>
        public int CallOrder { get; set; }
    }

    /// <summary>A document found for a window, valid for a while and for the same process and title.</summary>
    public class DocumentCache
    {
        public static TimeSpan MaxAge { get; set; } = TimeSpan.FromMinutes(1);

        public ApplicationInfo Application { get; }
        public DocumentInfo Document { get; }
        public DocumentCacheOption Option { get; }
        public DateTime CreatedUtc { get; } = DateTime.UtcNow;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
        {
            Application = application;
            Document = document;
            Option = option;
        }

        public bool IsUpToDate() => DateTime.UtcNow - CreatedUtc < MaxAge;

        public bool IsMatch(ApplicationInfo application)
            => string.Equals(application.ProcessName, Application.ProcessName, StringComparison.OrdinalIgnoreCase)
               && application.ProcessId == Application.ProcessId
               && application.WindowTitle == Application.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>A retriever for one program: asks CheckForProcess, then the retriever's own lookup.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application)
            => CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
