using System.IO.Pipes;

namespace VelvaBex.Pipes
{
	/// <summary>
	/// Simple wrapper class to bind the read/write classes with the underlying stream
	/// </summary>
	/// <typeparam name="TReadWrite">The type of objects that will be serialized back and forth on the pipe</typeparam>
	public class PipeStreamManager<TReadWrite> : PipeStreamManager<TReadWrite, TReadWrite>
		where TReadWrite : class
	{
		/// <summary>
		/// Single-type form: the same TReadWrite is read and written over the one stream.
		/// </summary>
		public PipeStreamManager(PipeStream stream) : base(stream)
		{

		}

	}
}
