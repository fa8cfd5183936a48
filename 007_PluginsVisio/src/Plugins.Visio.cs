/*
 * Registers a Visio document retriever with the dependency injection container and implements it.
 * When the tracked process is Visio, the retriever attaches to the running Visio COM instance and
 * reads the active document's full path. It reports that path as a "File" document, grouped by the
 * file name without its extension.
 */
#pragma warning disable

using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Common.Win32.COM;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio;

#region Service Configurator

#region ManicTime\Core\Plugins\Visio\VisioPluginServiceConfigurator.cs

public class VisioPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Registered as a singleton, so one VisioRetriever instance serves every lookup.
        services.AddSingleton<ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.IDocumentRetreiver, VisioRetriever>();
    }
}

#endregion

#endregion

#region ManicTime\Visio\VisioRetriever.cs

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Aggressive)]
public class VisioRetriever : DocumentRetreiverBase
{
    const uint RpcServerCallRetryLater = 0x8001010A;

    readonly Dictionary<string, DocumentInfo> _documentsCache = new();
    
    protected override bool CheckForProcess(ApplicationInfo application)
    {
        // The match ignores case, so "VISIO" and "visio" also match.
        return string.Equals(application.ProcessName, "Visio", StringComparison.OrdinalIgnoreCase);
    }

    protected override DocumentInfo GetProcessDocument(ApplicationInfo application) => GetDocumentInfo();

    static DocumentInfo GetDocumentInfo()
    {
        DocumentInfo documentInfo = null;

        dynamic visioInstance = null;
        try
        {
            visioInstance = MarshalEx.GetActiveObject("Visio.Application");

            var activeDocument = ReflectionDynamicWrapperExtension.Wrap(visioInstance).ActiveDocument;
            var fullName = ReflectionDynamicWrapperExtension.Wrap(activeDocument).FullName;
            // A null or empty path yields no document, and the finally block still releases the
            // COM object.
            if (string.IsNullOrEmpty(fullName))
                return null;

            documentInfo = new DocumentInfo
            {
                DocumentGroupName = Path.GetFileNameWithoutExtension(fullName),
                DocumentName = fullName
            };

            documentInfo.DocumentType = "File";
        }
        finally
        {
            // If GetActiveObject throws, the instance is never assigned, so nothing is released
            // and the exception reaches the caller.
            if (visioInstance != null)
                Marshal.ReleaseComObject(visioInstance);
        }

        return documentInfo;
    }
}

#endregion
