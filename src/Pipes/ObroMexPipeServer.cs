using System.IO.Pipes;

namespace VelvaBex.Pipes
{
    /// <summary>
    /// Reads and writes the same type; the one-argument constructor passes null pipe security.
    /// </summary>
    public class ObroMexPipeServer<TReadWrite> : Server<TReadWrite, TReadWrite>
        where TReadWrite : class
    {
        /// <summary>
        /// Constructs a pipe server using the specified pipe name
        /// </summary>
        /// <param name="pipeName">The name of the pipe</param>
        public ObroMexPipeServer(string pipeName) : base(pipeName, null)
        {

        }

        public ObroMexPipeServer(string pipeName, PipeSecurity pipeSecurity) : base(pipeName, pipeSecurity)
        {

        }


    }
}
