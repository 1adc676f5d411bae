using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IF.APM.Client.Abstractions
{
    /// <summary>
    ///     Sends diagnostic messages
    /// </summary>
    public interface IDiagnosticClient : IDisposable
    {
        /// <summary>
        ///     Sends a trace message.
        /// </summary>
        [Obsolete("Use SendAsync")]
        Task SendTraceAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default);

        /// <summary>
        ///     Sends a log message.
        /// </summary>
        [Obsolete("Use SendAsync")]
        Task SendLogAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default);

        /// <summary>
        ///     Sends a message, routed by its type and the additional routing key components.
        /// </summary>
        Task SendAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default);
    }
}
