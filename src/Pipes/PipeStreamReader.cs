using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;


namespace VelvaBex.Pipes
{


	/// <summary>
	/// Class for reading objects from a pipeStream
	/// </summary>
	/// <typeparam name="T">The type of objects to read from the stream</typeparam>
	public class PipeStreamReader<T> where T : class
	{
		/// <summary>
		/// The PipeStream to read from
		/// </summary>
		public PipeStream BaseStream { get; private set; }

		/// <summary>
		/// Whether or not the underlying stream is connected
		/// </summary>
		public bool IsConnected { get; private set; }

		private readonly BinaryFormatter _binaryFormatter = new BinaryFormatter();

		/// <summary>
		/// Constructs and initializes the reader with the specified underlying pipe stream
		/// </summary>
		public PipeStreamReader(PipeStream stream)
		{
			BaseStream = stream;
			IsConnected = stream.IsConnected;
		}

		/// <summary>
		/// Attempts to read the length of the next object from the stream
		/// </summary>
		/// <returns>An integer containing the length of the next object read from the stream</returns>
		private int ReadLength()
		{
			byte[] lenBytes = new byte[4];
			int count = BaseStream.Read(lenBytes, 0, 4);
			if (count == 0)
			{
				// If no bytes were read, the stream is closed
				IsConnected = false;
				return 0;
			}
			if (count != 4)
				throw new IOException(string.Format("Expected {0} bytes but read {1}", 4, count));

			// Convert length from network byte order
			return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(lenBytes, 0));
		}

		/// <summary>
		/// Attempts to read the next object from the stream and convert it to type T
		/// </summary>
		/// <param name="len">The length of the incoming object (can be obtained from ReadLength function)</param>
		/// <returns>The object read from the stream</returns>
		private T ReadObject(int len)
		{
			byte[] buffer = new byte[len];
			BaseStream.Read(buffer, 0, len);

			using (MemoryStream stream = new MemoryStream(buffer))
			{

				return (T)_binaryFormatter.Deserialize(stream);
			}
		}

		/// <summary>
		/// Reads a new object from the underlying stream
		/// </summary>
		/// <returns>An object of type T that has been read from the stream</returns>
		public T ReadObject()
		{
			int len = ReadLength();

			if (len == 0)
				return default(T);

			return ReadObject(len);
		}
	}
}
