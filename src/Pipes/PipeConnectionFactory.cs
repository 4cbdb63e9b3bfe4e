using System.IO.Pipes;

namespace VelvaBex.Pipes
{

	/// <summary>
	/// Factory for creating instances of PipeConnection objects
	/// </summary>
	internal static class PipeConnectionFactory
	{
		/// <summary>
		/// Ids start at 1 and count across every TRead/TWrite pairing, because this static lives in
		/// a non-generic class.
		/// </summary>
		private static int _lastId;

		/// <summary>
		/// Creates a new PipeConnection around the specified PipeStream
		/// </summary>
		/// <param name="pipeStream">The NamedPipeStream wrapped by the server</param>
		/// <returns>A new PipeConnection object</returns>
		public static PipeConnection<TRead, TWrite> CreateConnection<TRead, TWrite>(PipeStream pipeStream)
			where TRead : class
			where TWrite : class
		{
			// The name reads _lastId after the increment, so id 3 is named "Client 3".
			return new PipeConnection<TRead, TWrite>(++_lastId, "Client " + _lastId, pipeStream);
		}
	}
}
