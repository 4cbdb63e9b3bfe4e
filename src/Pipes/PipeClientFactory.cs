using System.IO.Pipes;

namespace VelvaBex.Pipes
{
	/// <summary>
	/// Factory for creating connections to named pipes (as a client)
	/// </summary>
	internal static class PipeClientFactory
	{
		/// <summary>
		/// Attempts to create a named pipe client connection based on the provided pipe name
		/// </summary>
		/// <param name="pipeName">Name of the pipe to connect to</param>
		/// <param name="serverName">Server to connect to (. signifies localhost)</param>
		/// <returns>A PipeStreamManager object that manages the server's named pipe stream</returns>
		public static PipeStreamManager<TRead, TWrite> Connect<TRead, TWrite>(string pipeName, string serverName)
			where TRead : class
			where TWrite : class
		{
			// The manager only ever wraps a stream that has already connected.
			NamedPipeClientStream stream = CreateAndConnectPipe(pipeName, serverName);
			return new PipeStreamManager<TRead, TWrite>(stream);
		}

		/// <summary>
		/// Creates a new named pipe and connects to it
		/// </summary>
		/// <param name="pipeName">Name of the pipe to connect to</param>
		/// <param name="serverName">Server to connect to (. signifies localhost)</param>
		/// <returns>A connected NamedPipeClientStream</returns>
		public static NamedPipeClientStream CreateAndConnectPipe(string pipeName, string serverName)
		{
			NamedPipeClientStream pipeClient = CreatePipe(pipeName, serverName);
			// Connect with no timeout blocks until a server instance accepts, so this never
			// returns an unconnected stream.
			pipeClient.Connect();
			return pipeClient;
		}

		private static NamedPipeClientStream CreatePipe(string pipeName, string serverName)
		{
			// InOut because the one stream carries both directions; Asynchronous allows overlapped
			// reads and writes.
			return new NamedPipeClientStream(serverName, pipeName, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
		}
	}
}
