/*
 * Queues messages in memory and publishes them from one long-running background loop over a single
 * channel, so SendAsync returns at once. SendAsync computes the routing key and adds an envelope
 * to a BlockingCollection. ProcessQueueAsync takes envelopes off it, applying the base class's
 * headers, expiration, serialization and encryption to each. On an error the loop logs, waits a
 * second and opens a new channel. Dispose ends intake and waits for the queued messages to drain.
 */
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.Encryption;

namespace IF.APM.Client.Direct
{
    /// <summary>
    ///     A client that will batch and publish when it can.
    /// </summary>
    public class HighSpeedDiagnosticClient : DiagnosticClientBase
    {
        private readonly ILogger _log;
        /// <summary>
        /// No bound is given, so Add never waits for space and the queue grows while publishing
        /// stalls.
        /// </summary>
        private readonly BlockingCollection<MessageEnvelope> _queue = new BlockingCollection<MessageEnvelope>();
        private readonly Task _processing;

        public HighSpeedDiagnosticClient(ILogger log,
            IConnection connection,
            string exchangeName,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null,
            string messageVersion = null)
            : base(log, connection, exchangeName, encryptionKeys, messageVersion)
        {
            _log = log;

            // StartNew with an async lambda yields a Task<Task>. Unwrap makes _processing finish
            // only when ProcessQueueAsync does, which Dispose depends on when it waits.
            _processing = Task.Factory.StartNew(async () => { await ProcessQueueAsync().ConfigureAwait(false); },
                System.Threading.CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default).Unwrap();
        }

        private async Task ProcessQueueAsync()
        {
            // IsCompleted turns true only after CompleteAdding and once the queue is empty, so
            // until then each failure leads to a fresh channel.
            while (!_queue.IsCompleted)
                try
                {
                    using (var channel = await Connection.CreateChannelAsync().ConfigureAwait(false))
                    {
                        await EnsureTopicExistsAsync(channel).ConfigureAwait(false);
                        // Blocks the background thread while the queue is empty, and ends only
                        // when adding is complete and every item has been taken.
                        foreach (var envelope in _queue.GetConsumingEnumerable())
                        {
                            var message = envelope.Message;

                            var properties = new BasicProperties();

                            ApplyHeadersToProperties(envelope.Headers, properties);
                            ApplyExpirationToProperties(message, properties);
                            ApplyProtocolHeaders(properties);

                            var body = GetMessageBody(message);
                            var routingKey = envelope.RoutingKey;
                            var additionalRoutingKeyComponents =
                                envelope.AdditionalRoutingKeyComponents?.ToArray() ?? Array.Empty<string>();


                            // A key "App.Metric" with components ["cpu","host1"] becomes
                            // "App.Metric.cpu.host1".
                            if (additionalRoutingKeyComponents.Any())
                                routingKey = $"{routingKey}.{string.Join(".", additionalRoutingKeyComponents)}";

                            await channel.BasicPublishAsync(Exchange, routingKey, false, properties, body)
                                .ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to start highspeed client");
                    // Once Dispose has called CompleteAdding, a failure ends the loop instead of
                    // retrying, so Dispose's wait returns.
                    if (_queue.IsAddingCompleted) break;
                    await Task.Delay(TimeSpan.FromSeconds(1)).ConfigureAwait(false);
                }
        }

        /// <inheritdoc />
        public override Task SendAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            var messageEnvelope = new MessageEnvelope(GetRoutingKey(message), message);
            messageEnvelope.Headers = headers;
            messageEnvelope.AdditionalRoutingKeyComponents = additionalRoutingKeyComponents;

            // Add throws InvalidOperationException once Dispose has completed adding. The returned
            // task is already complete, because publishing and any failure in it happen later on
            // the background loop.
            _queue.Add(messageEnvelope, cancellationToken);
            return Task.FromResult(true);
        }

        /// <inheritdoc />
        public override void Dispose()
        {
            // The order matters: stop intake, wait for the loop to drain, then let the base
            // dispose the semaphore and connection that the loop still uses.
            _queue.CompleteAdding();
            _processing.Wait();
            base.Dispose();
        }

        private class MessageEnvelope
        {
            public MessageEnvelope(string routingKey, object message)
            {
                RoutingKey = routingKey;
                Message = message;
            }

            public string RoutingKey { get; set; }
            public object Message { get; set; }
            public IMessageHeaders Headers { get; set; }
            public IEnumerable<string> AdditionalRoutingKeyComponents { get; set; }
        }
    }
}
