/*
 * Receiver variant whose queue outlives the process and can be shared. The queue is durable,
 * non-exclusive and not auto-deleted, with manual acknowledgement, so a failed delivery is nacked
 * and requeued once. The queue name depends only on the exchange and T. Every
 * DurableDiagnosticReceiver<T> on one exchange therefore consumes from the same queue, and
 * messages are split among them.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;

namespace IF.APM.Client.Direct.Receiver
{
    public class DurableDiagnosticReceiver<T> : DiagnosticReceiverBase<T>, IDurableDiagnosticReceiver<T>
    {
        private readonly ILogger _log;

        public DurableDiagnosticReceiver(ILogger log,
            IConnection connection,
            string exchangeName,
            BindingStrategy? bindingStrategy = null,
            ushort prefetchCount = 10,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null)
            : base(log, connection, exchangeName, bindingStrategy, prefetchCount, encryptionKeys)
        {
            _log = log;
            // These flags are set in the constructor body, after the base constructor has run and
            // before StartAsync reads them.
            AutoDeleteQueue = false;
            AutoAcknowledge = false;
            DurableQueue = true;
            ExclusiveQueue = false;
        }

        protected override string GetQueueName()
        {
            // Exchange "diag" and T App.Metric give "diag:App.Metric".
            return ExchangeName + ":" + typeof(T).FullName;
        }

        /// <summary>
        ///     This may cause issues as the queue will die after 24hrs by default
        /// </summary>
        public override async Task BindToAdditionalRoutingKeyAsync(string routingKey, CancellationToken cancellationToken = default)
        {
            _log.LogWarning("Binding a durable non-autodelete queue to additional routing keys can affect performance.");
            await base.BindToAdditionalRoutingKeyAsync(routingKey, cancellationToken).ConfigureAwait(false);
        }
    }
}
