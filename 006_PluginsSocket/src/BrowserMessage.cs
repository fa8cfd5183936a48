/*
 * Holds one browser report, deserialized from JSON by Newtonsoft, plus the process it belongs to;
 * every field is nullable, so any may be absent.
 */
using Newtonsoft.Json;

namespace Plugins.Socket
{
	public class BrowserMessage
	{
		/// <summary>
		/// With no JsonProperty, Json.NET binds this and ProcessId by property name.
		/// </summary>
		public string? ProcessName { get; set; }

		public int? ProcessId { get; set; }

		[JsonProperty("title")] public string? Title { get; set; }

		[JsonProperty("isPrivate")] public bool? IsPrivate { get; set; }

		[JsonProperty("url")] public string? Url { get; set; }

		[JsonProperty("documentType")] public string? DocumentType { get; set; }

		[JsonProperty("document")] public string? Document { get; set; }

		[JsonProperty("documentName")] public string? DocumentName { get; set; }

		[JsonProperty("documentGroup")] public string? DocumentGroup { get; set; }
	}
}
