using System.IO.Pipes;

namespace VelvaBex.Pipes
{

	/// <summary>
	/// Factory for creating instances of NamedPipeServerStream
	/// </summary>
	internal static class PipeServerFactory
	{
		/// <summary>
		/// Attempts to create a named pipe server stream based on the specified pipe name and direction
		/// </summary>
		/// <param name="pipeName">Name of the pipe to create</param>
		/// <param name="pipeSecurity">Pipe Access Security</param>
		/// <returns>The create NamedPipeServerStream instance</returns>
		public static NamedPipeServerStream CreateAndConnectPipe(string pipeName, PipeSecurity pipeSecurity)
		{
			NamedPipeServerStream pipeServer = CreatePipe(pipeName, pipeSecurity);
			// Blocks with no timeout until a client connects, holding the caller's thread
			// meanwhile.
			pipeServer.WaitForConnection();
			return pipeServer;
		}

		/// <summary>
		/// Attempts to create a named pipe server stream based on the specified pipe name and direction
		/// </summary>
		/// <param name="pipeName">Name of the pipe to create</param>
		/// <param name="pipeSecurity">Pipe Access Security</param>
		/// <returns>The create NamedPipeServerStream instance</returns>
		public static NamedPipeServerStream CreatePipe(string pipeName, PipeSecurity pipeSecurity)
		{
			// Off Windows the pipe has no message mode and no access rules; Server reads lines, so
			// a byte pipe serves the same.
			if (System.Environment.OSVersion.Platform != System.PlatformID.Win32NT)
			{
				// 4 is the most server instances this pipe name may have at once; creating a fifth
				// throws IOException.
				return new NamedPipeServerStream(pipeName, PipeDirection.InOut, 4, PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
			}
			// The two zeros leave the in and out buffer sizes to the system; pipeSecurity applies
			// only on this Windows path.
			return new NamedPipeServerStream(
				pipeName,
				PipeDirection.InOut,
				4,
				PipeTransmissionMode.Message,
				PipeOptions.WriteThrough | PipeOptions.Asynchronous,
				0, 0, pipeSecurity);
		}
	}
}
