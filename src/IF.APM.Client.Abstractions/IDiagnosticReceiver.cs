/*
 * Declares a receiver of messages of type T: it is started with StartAsync, can bind extra routing
 * keys, and reports each message with its delivery details through MessageReceived.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IF.APM.Client.Abstractions
{
    /// <summary>
    ///     Receives diagnostic messages of type <typeparamref name="T" />
    /// </summary>
    public interface IDiagnosticReceiver<T> : IDisposable
    {
        Task StartAsync(CancellationToken cancellationToken = default);

        Task BindToAdditionalRoutingKeyAsync(string routingKey, CancellationToken cancellationToken = default);

        event EventHandler<MessageContext<T>> MessageReceived;
    }
}
