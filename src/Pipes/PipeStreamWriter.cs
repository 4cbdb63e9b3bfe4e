using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace VelvaBex.Pipes
{

	/// <summary>
	/// Class for writing objects to a pipeStream
	/// </summary>
	/// <typeparam name="T">The type of objects to write to the stream</typeparam>
	public class PipeStreamWriter<T> where T : class
	{
		/// <summary>
		/// The PipeStream to write to
		/// </summary>
		public PipeStream BaseStream { get; private set; }

		/// <summary>
		/// No binder on the writing side; the reader alone enforces the type.
		/// </summary>
		private readonly BinaryFormatter _binaryFormatter = new BinaryFormatter();

		/// <summary>
		/// Constructs and initializes the Writer with the specified underlying pipe stream
		/// </summary>
		public PipeStreamWriter(PipeStream stream)
		{
			BaseStream = stream;
		}

		/// <summary>
		/// Attempts to serializes the object to a byte array
		/// </summary>
		/// <param name="obj">The object to write to the stream</param>
		/// <returns>A byte array containing the serialized object</returns>
		private byte[] Serialize(T obj)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				_binaryFormatter.Serialize(stream, obj);
				// ToArray copies only the bytes written, not spare capacity, so the length prefix
				// matches the payload exactly.
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Writes the length of the incoming object to the stream
		/// </summary>
		/// <param name="len">The length of the object to write to the stream</param>
		private void WriteLength(int len)
		{
			// Convert to network order (big endian) and write to stream
			byte[] lenBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(len));
			// Always 4 bytes, big-endian: length 256 goes out as 00 00 01 00, as PipeStreamReader
			// expects.
			BaseStream.Write(lenBytes, 0, lenBytes.Length);
		}

		/// <summary>
		/// Writes a byte array to the stream
		/// </summary>
		/// <param name="data">The byte array containing the data to write to the stream</param>
		private void WriteObject(byte[] data)
		{
			BaseStream.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Flushes the stream.
		/// </summary>
		private void Flush()
		{
			BaseStream.Flush();
		}

		/// <summary>
		/// Serializes an object and writes it to the stream
		/// Prepends the length of the object to the stream
		/// </summary>
		/// <param name="obj">The object to write to the stream</param>
		public void WriteObject(T obj)
		{
			byte[] data = Serialize(obj);

			// The length must come first; the reader takes 4 bytes, then exactly that many more.
			WriteLength(data.Length);		// prefix with length
			WriteObject(data);
			// Flushed once, after the whole frame is written.
			Flush();
		}

		/// <summary>
		/// Blocks the current thread until all bytes have been read by the other side of the pipe
		/// </summary>
		public void DrainPipe()
		{
			// WaitForPipeDrain is supported only on Windows and throws elsewhere.
			BaseStream.WaitForPipeDrain();
		}
	}
}
