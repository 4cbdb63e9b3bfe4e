using System;
namespace VelvaBex.Pipes
{
    /// <summary>
    /// Represents the method that will handle an exception of a PipeServer or PipeClient.
    /// </summary>
    /// <param name="exception">
    /// The Exception which occured while a PipeServer or PipeClient operation was being made.
    /// </param>
    public delegate void PipeExceptionEventHandler(Exception exception);

    /// <summary>
    /// Represents the method that will handle a connection event of a PipeServer.
    /// </summary>
    /// <param name="connection">
    /// The PipeConnection which triggered this PipeServer event.
    /// </param>
    /// <typeparam name="TRead">
    /// The Type of the objects the PipeConnection will receive from the PipeClient.
    /// </typeparam>
    /// <typeparam name="TWrite">
    /// The Type of the objects the PipeConnection will send to the PipeClient.
    /// </typeparam>
    public delegate void ConnectionEventHandler<TRead, TWrite>(PipeConnection<TRead, TWrite> connection)
        where TRead : class
        where TWrite : class;

    /// <summary>
    /// Represents the method that will handle a received message of a PipeServer.
    /// </summary>
    /// <param name="connection">
    /// The PipeConnection which triggered this PipeServer event.
    /// </param>
    /// <param name="message">
    /// The message received through the NamedPipe.
    /// </param>
    /// <typeparam name="TRead">
    /// The Type of the objects the PipeConnection will receive from the PipeClient.
    /// </typeparam>
    /// <typeparam name="TWrite">
    /// The Type of the objects the PipeConnection will send to the PipeClient.
    /// </typeparam>
    public delegate void ConnectionMessageEventHandler<TRead, TWrite>(PipeConnection<TRead, TWrite> connection, TRead message)
        where TRead : class
        where TWrite : class;

    /// <summary>
    /// Represents the method that will handle an error of a PipeServer connection.
    /// </summary>
    /// <param name="connection">
    /// The PipeConnection which triggered this PipeServer event.
    /// </param>
    /// <param name="exception">
    /// The Exception which occured while a PipeServer or PipeClient operation was being made.
    /// </param>
    /// <typeparam name="TRead">
    /// The Type of the objects the PipeConnection will receive from the PipeClient.
    /// </typeparam>
    /// <typeparam name="TWrite">
    /// The Type of the objects the PipeConnection will send to the PipeClient.
    /// </typeparam>
    public delegate void ConnectionExceptionEventHandler<TRead, TWrite>(PipeConnection<TRead, TWrite> connection, Exception exception)
        where TRead : class
        where TWrite : class;

    /// <summary>
    /// Represents the method that will handle the Exception event of an Worker.
    /// </summary>
    /// <param name="exception">
    /// The Exception which occured while a PipeServer or PipeClient operation was being made.
    /// </param>
    internal delegate void WorkerExceptionEventHandler(Exception exception);

    /// <summary>
    /// Represents the method that will handle the Succeeded
    /// event of an PipeServer and PipeClient.
    /// </summary>
    internal delegate void WorkerSucceededEventHandler();
}
