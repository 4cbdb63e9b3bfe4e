using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Serialization;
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

		/// <summary>
		/// Each reader has its own formatter, and its binder rejects every type name but T's.
		/// </summary>
		private readonly BinaryFormatter _binaryFormatter = new BinaryFormatter { Binder = new OwnTypeBinder() };

		/// <summary>
		/// Lets the formatter make no type but T, so a message can build no other object
		/// </summary>
		private class OwnTypeBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Compares full names only and ignores the assembly name; any other type the
				// formatter asks to bind throws.
				if (typeName != typeof(T).FullName)
					throw new SerializationException(string.Format("Expected {0} but read {1}", typeof(T).FullName, typeName));
				return typeof(T);
			}
		}

		/// <summary>
		/// Constructs and initializes the reader with the specified underlying pipe stream
		/// </summary>
		public PipeStreamReader(PipeStream stream)
		{
			BaseStream = stream;
			// Taken once here; afterwards only a zero-byte read at the start of a frame sets it
			// false.
			IsConnected = stream.IsConnected;
		}

		/// <summary>
		/// Attempts to read the length of the next object from the stream
		/// </summary>
		/// <returns>An integer containing the length of the next object read from the stream</returns>
		private int ReadLength()
		{
			byte[] lenBytes = new byte[4];
			// A single Read returning 1 to 3 bytes throws below rather than being retried.
			int count = BaseStream.Read(lenBytes, 0, 4);
			if (count == 0)
			{
				// If no bytes were read, the stream is closed
				IsConnected = false;
				return 0;
			}
			// The prefix is big-endian: bytes 00 00 01 00 give length 256.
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
			// A negative length makes this array creation throw.
			byte[] buffer = new byte[len];
			// A pipe may give a long message over several reads
			int read = 0;
			while (read < len)
			{
				int count = BaseStream.Read(buffer, read, len - read);
				// Zero bytes mid-message means the peer closed early; that is an error, unlike a
				// zero read at a frame start.
				if (count == 0)
					throw new IOException(string.Format("Expected {0} bytes but read {1}", len, read));
				read += count;
			}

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

			// Null means the stream closed; IsConnected is false by then.
			if (len == 0)
				return default(T);

			return ReadObject(len);
		}
	}
}
