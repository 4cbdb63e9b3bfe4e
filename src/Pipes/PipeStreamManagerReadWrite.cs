using System.IO.Pipes;

namespace VelvaBex.Pipes
{
	/// <summary>
	/// Binds a reader and a writer to the underlying stream
	/// </summary>
	/// <typeparam name="TRead">The type of objects read from the pipe</typeparam>
	/// <typeparam name="TWrite">The type of objects written to the pipe</typeparam>
	public class PipeStreamManager<TRead, TWrite>
		where TRead : class
		where TWrite : class
	{
		public PipeStream BaseStream { get; private set; }

		public PipeStreamReader<TRead> ReadStream { get; private set; }

		public PipeStreamWriter<TWrite> WriteStream { get; private set; }

		public PipeStreamManager(PipeStream stream)
		{
			BaseStream = stream;
			ReadStream = new PipeStreamReader<TRead>(stream);
			WriteStream = new PipeStreamWriter<TWrite>(stream);
		}

		/// <summary>
		/// Closes the underlying stream
		/// </summary>
		public void Close()
		{
			BaseStream.Close();
		}
	}
}
