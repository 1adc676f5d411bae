/*
 * Publishes each message on its own short-lived channel, opened and disposed inside SendAsync, so
 * the caller's await sees the publish succeed or fail. It declares the exchange on first use and
 * fills properties and body through the base helpers. Any extra routing key components are
 * appended to the type-based key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using IF.APM.Client.Abstractions;
using IF.Encryption;

namespace IF.APM.Client.Direct
{
    /// <summary>
    ///     A client that makes a channel when needed
    /// </summary>
    public class SparseDiagnosticClient : DiagnosticClientBase
    {
        public SparseDiagnosticClient(ILogger log,
            IConnection connection,
            string exchangeName,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null,
            string messageVersion = null)
            : base(log, connection, exchangeName, encryptionKeys, messageVersion)
        {
        }

        /// <inheritdoc />
        public override async Task SendAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // The using declaration disposes the channel when SendAsync exits, including after a
            // failed publish.
            using var channel = await Connection.CreateChannelAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            await EnsureTopicExistsAsync(channel, cancellationToken).ConfigureAwait(false);

            var properties = new BasicProperties();

            ApplyHeadersToProperties(headers, properties);
            ApplyExpirationToProperties(message, properties);
            ApplyProtocolHeaders(properties);

            var body = GetMessageBody(message);
            var routingKey = GetRoutingKey(message);
            var additionalRoutingKeyArray =
                additionalRoutingKeyComponents?.ToArray() ?? Array.Empty<string>();

            // "App.Metric" with ["cpu"] becomes "App.Metric.cpu"; a null or empty sequence leaves
            // the key unchanged.
            if (additionalRoutingKeyArray.Any())
                routingKey = $"{routingKey}.{string.Join(".", additionalRoutingKeyArray)}";

            // mandatory is false, so the broker drops a message that matches no binding without
            // telling the sender.
            await channel.BasicPublishAsync(Exchange, routingKey, false, properties, body, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
