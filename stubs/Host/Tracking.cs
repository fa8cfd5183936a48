// Host stand-in: the tracker's types that the document retrievers and status providers use.
namespace ManicTime
{
    /// <summary>A plug-in assembly's registration of its services in the host's container.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services);
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IApplicationStatusProvider
    {
        ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking.ApplicationStatus? GetApplicationStatus(ActiveProcess process, nint windowHandle);
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo? GetDocument(ApplicationInfo application);
    }

    public class DocumentInfo
    {
        public string? DocumentGroupName { get; set; }
        public string? DocumentName { get; set; }
        public string? DocumentType { get; set; }
        public string? Title { get; set; }
    }

    public class ActiveProcess
    {
        public string? ProcessName { get; set; }
        public int? ProcessId { get; set; }
    }

    /// <summary>The foreground window as the tracker sees it.</summary>
    public class ApplicationInfo : ActiveProcess
    {
        public string? WindowTitle { get; set; }
        public nint WindowHandle { get; set; }
    }

    public enum DocumentCacheOption
    {
        None,
        Window,
        Aggressive
    }

    /// <summary>Order in which the tracker asks the retrievers (lowest first) and how it may cache their answers.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public int CallOrder { get; set; }
        public DocumentCacheOption DocumentCacheOption { get; set; }
    }

    /// <summary>A document remembered for the window it came from.</summary>
    public class DocumentCache
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
        private readonly ApplicationInfo _application;
        private readonly DateTime _created = DateTime.UtcNow;

        public DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption cacheOption)
        {
            _application = application;
            Document = document;
        }

        public DocumentInfo Document { get; }

        /// <summary>False once the entry is older than a minute.</summary>
        public bool IsUpToDate() => DateTime.UtcNow - _created < MaxAge;

        /// <summary>The same process and window title as the cached one.</summary>
        public bool IsMatch(ApplicationInfo application) =>
            application.ProcessId == _application.ProcessId
            && string.Equals(application.ProcessName, _application.ProcessName, StringComparison.OrdinalIgnoreCase)
            && application.WindowTitle == _application.WindowTitle;
    }
}

namespace ManicTime.Client.Tracker.EventTracking.Handlers.StatusTracking
{
    public enum ApplicationStatus
    {
        Tracked,
        Private
    }

    public enum ApplicationStatusPriority
    {
        Low,
        Normal,
        High
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ApplicationStatusProviderAttribute : Attribute
    {
        public ApplicationStatusPriority ApplicationStatusPriority { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

    /// <summary>A retriever for one program: only a window of a process that it takes reaches its document method.</summary>
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo? GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetProcessDocument(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo? GetProcessDocument(ApplicationInfo application);
    }
}
