using System;
using System.Threading;

namespace VelvaBex.Pipes
{
	/// <summary>
	/// Connects to a named pipe server on a background worker
	/// </summary>
	public class PipeClient<TRead, TWrite>
		where TRead : class
		where TWrite : class
	{
		private readonly string _pipeName;
		private readonly string _serverName;
		private readonly ManualResetEvent _connected = new ManualResetEvent(false);
		private readonly ManualResetEvent _disconnected = new ManualResetEvent(false);
		private readonly object _lock = new object();
		private PipeStreamManager<TRead, TWrite> _connection;
		private bool _stopped;

		public PipeClient(string pipeName, string serverName)
		{
			_pipeName = pipeName;
			_serverName = serverName;
		}

		/// <summary>
		/// Connects to the pipe in the background
		/// </summary>
		public void Start()
		{
			PipeWorker worker = new PipeWorker();
			worker.DoWork(() =>
			{
				PipeStreamManager<TRead, TWrite> connection = PipeClientFactory.Connect<TRead, TWrite>(_pipeName, _serverName);
				lock (_lock)
				{
					_connection = connection;
					if (_stopped)
					{
						// Stop came first: close now so the server is not left waiting on us.
						Disconnect();
					}
				}
				_connected.Set();
			});
		}

		public bool WaitForConnection(TimeSpan timeout)
		{
			return _connected.WaitOne(timeout);
		}

		public bool WaitForDisconnection(TimeSpan timeout)
		{
			return _disconnected.WaitOne(timeout);
		}

		/// <summary>
		/// Closes the connection
		/// </summary>
		public void Stop()
		{
			lock (_lock)
			{
				_stopped = true;
				if (_connection != null)
				{
					Disconnect();
				}
			}
		}

		private void Disconnect()
		{
			_connection.Close();
			_disconnected.Set();
		}
	}
}
