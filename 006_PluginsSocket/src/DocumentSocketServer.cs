/*
 * Keeps the latest browser report per process and turns it into document and privacy info. The
 * constructor builds both static caches, starts the server, then has a timer call StartServer
 * every 60 seconds. DocumentExtension writes reports into the caches, and GetDocument and
 * IsPrivate read them through GetBrowserMessage, trying the process id before the mapped process
 * name. Because the caches are static, each new instance replaces them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
	public partial class DocumentSocketServer
	{
		public static LruCache<int?, BrowserMessage> DocumentCacheById { get; private set; }

		public static LruCache<string, BrowserMessage> DocumentCacheByProcessName { get; private set; }

		/// <summary>
		/// Maps lowercased process names, with or without .exe, to a cache key; brave.exe maps to
		/// chrome, so a Brave window finds a report cached under chrome.
		/// </summary>
		public static Dictionary<string, string> _mapProcessNames = new Dictionary<string, string>
		{
			{ "msedge", "chrome" },
			{ "brave", "chrome" },
			{ "vivaldi", "chrome" },
			{ "opera", "chrome" },
			{ "chrome", "chrome" },
			{ "msedge.exe", "chrome" },
			{ "chrome.exe", "chrome" },
			{ "brave.exe", "chrome" },
			{ "vivaldi.exe", "chrome" },
			{ "opera.exe", "chrome" },
			{"firefox", "firefox"},
			{"maxthon", "firefox"},
			{"floorp", "firefox"},
			{"palemoon", "firefox"},
			{"firefox.exe", "firefox"}
		};

		private int _port;

		private WebSocketServer? _server;

		public DocumentSocketServer()
		{
			_port = 8080;

			TimeSpan? cacheDuration = TimeSpan.FromMinutes(1);

			DocumentCacheById =
				new LruCache<int?, BrowserMessage>(null, cacheDuration, null, null, null, false);

			DocumentCacheByProcessName =
				new LruCache<string, BrowserMessage>(null, cacheDuration, null, null, null, false);

			StartServer();

			// AutoReset makes it fire every 60000 ms rather than once.
			var timer = new System.Timers.Timer
			{
				AutoReset = true,
				Interval = 60000
			};
			timer.Elapsed += CheckLastUseTime;
			timer.Start();
		}

		public static DocumentInfo? GetDocument(string? processName, int? processId)
		{
			var browserMessage = GetBrowserMessage(processName, processId);

			if (browserMessage == null)
			{
				return null;
			}

			return GetDocumentFromBrowserMessage(browserMessage);
		}

		private static DocumentInfo? GetDocumentFromBrowserMessage(BrowserMessage browserMessage)
		{
			// Reports without documentType use the older shape: they are rewritten as url
			// documents and passed through again, taking the normal path since the type is now
			// set.
			if (browserMessage.DocumentType == null)
			{
				return GetDocumentFromOldBrowserMessageFormat(browserMessage);
			}

			var documentType = browserMessage.DocumentType;

			// An explicit documentName wins; otherwise path documents are parsed as a URI and
			// other types pass through. A null name yields no document.
			var documentName = browserMessage.DocumentName ??
			                   ConvertUriToDocumentName(browserMessage.Document, documentType);

			if (documentName == null)
			{
				return null;
			}

			// The group falls back to the URI host for url names (null if unparsable), the file
			// name for program names, and the name itself otherwise.
			var documentGroup = browserMessage.DocumentGroup ??
			                    ConvertDocumentNameToDocumentGroup(documentName, documentType);

			return new DocumentInfo
			{
				DocumentGroupName = documentGroup,
				DocumentName = documentName,
				DocumentType = documentType,
				Title = browserMessage.Title
			};
		}

		private static DocumentInfo? GetDocumentFromOldBrowserMessageFormat(BrowserMessage browserMessage)
		{
			browserMessage.Document = browserMessage.Url;
			browserMessage.DocumentType = "url";
			return GetDocumentFromBrowserMessage(browserMessage);
		}

		private static string? ConvertUriToDocumentName(string? document, string documentType)
		{
			if (documentType == "path")
			{
				var uri = UriParserHelper.TryParse(document);
				if (uri == null)
				{
					return null;
				}

				return uri.ToString();
			}

			return document;
		}

		private static string? ConvertDocumentNameToDocumentGroup(string documentName, string documentType)
		{
			if (documentType == "url")
			{
				var uri = UriParserHelper.TryParse(documentName);

				if (uri == null)
				{
					return null;
				}

				return uri.Host;
			}

			if (documentType == "program")
			{
				return Path.GetFileName(documentName);
			}

			return documentName;
		}

		public static bool? IsPrivate(string? processName, int? processId)
		{
			var browserMessage = GetBrowserMessage(processName, processId);
			if (browserMessage == null)
			{
				return null;
			}

			return browserMessage.IsPrivate;
		}

		private static BrowserMessage? GetBrowserMessage(string? processName, int? processId)
		{
			// On an id miss the name is lowercased and mapped: Opera.EXE becomes opera.exe, then
			// chrome, while an unmapped notepad stays notepad. processName must then be non-null.
			var cacheItem = DocumentCacheById.GetValueOrDefault(processId!);
			if (cacheItem == null)
			{
				cacheItem =
					DocumentCacheByProcessName.GetValueOrDefault(
						_mapProcessNames.GetValueOrDefault(processName!.ToLower())?.ToLower() ?? processName.ToLower());
			}

			return cacheItem;
		}

		private void CheckLastUseTime(object? sender, System.Timers.ElapsedEventArgs e)
		{
			StartServer();
		}
	}
}
