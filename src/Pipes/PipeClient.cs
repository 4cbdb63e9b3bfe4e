/*
 * Pins a pipe client to one message type that is used both to send and to receive.
 */
using System.IO.Pipes;

namespace VelvaBex.Pipes
{
	public class PipeClient<TReadWrite> : PipeClient<TReadWrite, TReadWrite>
		where TReadWrite : class
	{
		public PipeClient(string pipeName, string serverName = ".")
			: base(pipeName, serverName)
		{
		}
	}
}
