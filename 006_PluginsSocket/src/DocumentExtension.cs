/*
 * Handles each WebSocket message by deserializing it into a BrowserMessage and storing it in one
 * of the two static caches on DocumentSocketServer, where later lookups read it.
 */
using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace Plugins.Socket
{
	public class DocumentExtension : WebSocketBehavior
	{
		public DocumentExtension()
		{
			IgnoreExtensions = true;
		}

		protected override void OnMessage(MessageEventArgs e)
		{
			var request = JsonConvert.DeserializeObject<BrowserMessage>(e.Data)!;

			if (request.ProcessId.HasValue)
			{
				DocumentSocketServer.DocumentCacheById[request.ProcessId.Value] = request;
			}
			else
			{
				// Keys are lowercased to match the lowercased lookup in GetBrowserMessage.
				DocumentSocketServer.DocumentCacheByProcessName[request.ProcessName!.ToLower()] = request;
			}
		}

		protected override void OnOpen()
		{
		}

		protected override void OnClose(CloseEventArgs e)
		{
		}

		protected override void OnError(ErrorEventArgs e) { }
	}
}
