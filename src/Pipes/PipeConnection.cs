using System.IO.Pipes;

namespace VelvaBex.Pipes
{
	/// <summary>
	/// A numbered, named connection over a pipe stream
	/// </summary>
	public class PipeConnection<TRead, TWrite>
		where TRead : class
		where TWrite : class
	{
		public int Id { get; private set; }

		public string Name { get; private set; }

		public PipeStreamManager<TRead, TWrite> Stream { get; private set; }

		public PipeConnection(int id, string name, PipeStream stream)
		{
			Id = id;
			Name = name;
			Stream = new PipeStreamManager<TRead, TWrite>(stream);
		}
	}
}
