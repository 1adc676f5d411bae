/*
 * Consumes messages of type T from a RabbitMQ topic exchange and raises MessageReceived for each
 * delivery. StartAsync opens a channel, declares a queue with an idle expiry, sets the prefetch
 * count, binds the type's routing key and starts an async consumer. A semaphore serializes
 * StartAsync with BindToAdditionalRoutingKeyAsync. Each delivery is decrypted with a key chosen by
 * its "ekv" header, deserialized as protobuf or JSON, and wrapped with UTF-8 decoded headers for
 * subscribers. Derived classes set the protected queue and acknowledgement flags in their
 * constructors, before StartAsync reads them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf;
using IF.APM.Client.Abstractions;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace IF.APM.Client.Direct.Receiver
{
    /// <summary>
    ///     A consumer queue.
    /// </summary>
    public abstract class DiagnosticReceiverBase<T> : IDiagnosticReceiver<T>
    {
        /// <summary>
        /// Only keys whose bind succeeded are added; AdditionalRoutingKeys returns a snapshot of
        /// them.
        /// </summary>
        private readonly ConcurrentQueue<string> _additionalRoutingKeys = new ConcurrentQueue<string>();
        private readonly BindingStrategy _bindingStrategy;
        private readonly ILogger _log;
        private readonly ushort _prefetchCount;
        private readonly IReadOnlyList<EncryptionKeyInfo> _encryptionKeys;
        /// <summary>
        /// Keeps a bind from running while StartAsync is still setting Channel and QueueName.
        /// </summary>
        private readonly SemaphoreSlim _syncRoot = new SemaphoreSlim(1, 1);

        protected DiagnosticReceiverBase(ILogger log,
            IConnection connection,
            string exchangeName,
            BindingStrategy? bindingStrategy,
            ushort prefetchCount = 10,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null)
        {
            _log = log;
            Connection = connection;
            ExchangeName = exchangeName;
            // Null means ZeroOrMore, so messages published with extra routing key components are
            // received too.
            _bindingStrategy = bindingStrategy ?? BindingStrategy.ZeroOrMore;
            _prefetchCount = prefetchCount;
            _encryptionKeys = encryptionKeys;
            // Computed once without a message, so it is typeof(T).FullName plus the strategy
            // suffix, e.g. "App.Metric.#".
            RoutingKey = GetRoutingKey();
        }

        public JsonSerializerSettings SerializerSettings { get; set; } = new JsonSerializerSettings();

        /// <summary>
        /// When true the broker treats a message as handled on delivery, so failures in
        /// OnMessageReceivedAsync are only logged.
        /// </summary>
        protected bool AutoAcknowledge { get; set; } = true;

        protected bool ExclusiveQueue { get; set; } = true;

        protected bool BindToDefaultRoutingKey { get; set; } = true;

        protected bool AutoDeleteQueue { get; set; } = true;

        /// <summary>
        ///     Default: 24hr
        /// </summary>
        public TimeSpan DefaultIdleQueueExpiration { get; set; } = TimeSpan.FromHours(24);


        public async Task StartAsync(CancellationToken cancellationToken = default)
        {
            await _syncRoot.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await StartConsumingAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _syncRoot.Release();
            }
        }

        private async Task StartConsumingAsync(CancellationToken cancellationToken)
        {
            _log.LogInformation("Consuming...");
            // Each call creates a new channel and queue and replaces Channel and QueueName.
            Channel = await Connection.CreateChannelAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            QueueName = GetQueueName();
            _log.LogInformation($"Declaring {QueueName}");
            // x-expires removes the queue after this long unused; 24 hours is 86400000 ms.
            // Convert.ToInt32 rounds, and a span over about 24.8 days throws OverflowException
            // here.
            var arguments = new Dictionary<string, object>
            {
                {"x-expires", Convert.ToInt32(DefaultIdleQueueExpiration.TotalMilliseconds)}
            };
            await Channel.QueueDeclareAsync(QueueName, DurableQueue, ExclusiveQueue, AutoDeleteQueue, arguments, cancellationToken: cancellationToken).ConfigureAwait(false);
            // The prefetch count limits unacknowledged deliveries, so it only has effect while
            // acknowledgement is manual.
            await Channel.BasicQosAsync(0, _prefetchCount, false, cancellationToken).ConfigureAwait(false);

            _log.LogInformation($"Binding to {QueueName}");

            if (BindToDefaultRoutingKey)
                await Channel.QueueBindAsync(QueueName, ExchangeName, RoutingKey, cancellationToken: cancellationToken).ConfigureAwait(false);

            var consumer = new AsyncEventingBasicConsumer(Channel);
            // The handlers are attached before BasicConsumeAsync, so no delivery arrives before
            // they are in place.
            consumer.ReceivedAsync += OnMessageReceivedAsync;
            consumer.ShutdownAsync += OnChannelShutdownAsync;


            await Channel.BasicConsumeAsync(QueueName, AutoAcknowledge, consumer, cancellationToken).ConfigureAwait(false);
        }

        private async Task OnMessageReceivedAsync(object sender, BasicDeliverEventArgs args)
        {
            var nacked = false;

            try
            {
                try
                {
                    var decryptedBody = DecryptBody(args.Body, args.BasicProperties);
                    var message = GetMessageFromBody(decryptedBody);
                    // A JSON body of "null" deserializes to null; throwing sends it through the
                    // same catch as any other bad body.
                    if (message == null) throw new InvalidDataException();
                    var context = new MessageContext<T>(args.ConsumerTag, args.DeliveryTag,
                        args.Redelivered, args.RoutingKey, message, args.BasicProperties.Priority);

                    // Each header value is cast to byte[], matching what the senders write; any
                    // other value type throws InvalidCastException and the delivery counts as
                    // failed.
                    if (args.BasicProperties.Headers != null && args.BasicProperties.Headers.Count > 0)
                        context.Headers = new MessageHeaders(
                            args.BasicProperties.Headers.ToDictionary(kvp => kvp.Key,
                                kvp => kvp.Value == null ? string.Empty : Encoding.UTF8.GetString((byte[])kvp.Value)));

                    // Subscribers run synchronously in the consumer callback, so an exception from
                    // a handler also leads to a nack under manual acknowledgement.
                    MessageReceived?.Invoke(this, context);
                }
                catch (Exception ex)
                {
                    _log.LogError(ex, "Failed to deliver");

                    if (!AutoAcknowledge)
                    {
                        nacked = true;
                        // A delivery is requeued only if Redelivered is false. A second failure is
                        // nacked without requeue, so a message is tried at most twice.
                        await Channel.BasicNackAsync(args.DeliveryTag, false, !args.Redelivered).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // nacked is set before the nack call, so if BasicNackAsync throws, this block
                // still does not ack the delivery.
                if (!AutoAcknowledge && !nacked)
                    await Channel.BasicAckAsync(args.DeliveryTag, false).ConfigureAwait(false);
            }
        }

        private Task OnChannelShutdownAsync(object sender, ShutdownEventArgs args)
        {
            _log.LogWarning(
                $"An unexpected issue has caused receiver to shutdown: {args.ReplyText} ({args.ReplyCode}). Will attempt to recover.");
            return Task.CompletedTask;
        }

        private byte[] DecryptBody(ReadOnlyMemory<byte> body, IReadOnlyBasicProperties properties)
        {
            var rawBody = body.ToArray();

            // With no keys the body passes through unchanged.
            if (_encryptionKeys == null || _encryptionKeys.Count == 0)
                return rawBody;

            // Try to find the key by version from the message headers
            string keyVersionString = null;
            if (properties.Headers != null &&
                properties.Headers.TryGetValue("ekv", out var ekvObj) && ekvObj != null)
            {
                keyVersionString = Encoding.UTF8.GetString((byte[])ekvObj);
            }

            // With header "3" and keys of versions 2 and 3, version 3 is used directly, and a
            // failure with it propagates without trying others. A missing or unparsable header, or
            // an unknown version, falls through to trying every key in list order.
            if (keyVersionString != null &&
                int.TryParse(keyVersionString, NumberStyles.Integer, CultureInfo.InvariantCulture, out var keyVersion))
            {
                var matchingKey = _encryptionKeys.FirstOrDefault(k => k.Version == keyVersion);
                if (matchingKey != null)
                    return AesGcmProvider.Decrypt(rawBody, matchingKey.Key);

                _log.LogWarning("No encryption key found for version {KeyVersion}, trying all keys", keyVersion);
            }

            foreach (var key in _encryptionKeys)
            {
                try
                {
                    return AesGcmProvider.Decrypt(rawBody, key.Key);
                }
                catch (CryptographicException)
                {
                    continue;
                }
            }

            _log.LogWarning("Failed to decrypt message with any configured key, rejecting message");
            // This reaches the catch in OnMessageReceivedAsync, which nacks the delivery when
            // acknowledgement is manual.
            throw new CryptographicException("Failed to decrypt message with any configured key");
        }


        /// <summary>
        ///     Gets the queue name
        /// </summary>
        protected virtual string GetQueueName()
        {
            // A new GUID per call gives every receiver instance its own queue, so each one gets
            // its own copy of every matching message.
            return $"{ExchangeName}:{Guid.NewGuid()}";
        }

        protected virtual string GetRoutingKey(T message = default)
        {
            // Exact is the default struct with a null suffix, and concatenating null leaves only
            // the type name.
            return (message != null ? message.GetType().FullName : typeof(T).FullName) +
                   _bindingStrategy.AdditionalRoutingKeyComponents;
        }

        public virtual async Task BindToAdditionalRoutingKeyAsync(string routingKey, CancellationToken cancellationToken = default)
        {
            await _syncRoot.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Channel is only set by StartAsync, so a bind requested before starting is logged
                // and skipped.
                if (Channel == null)
                {
                    _log.LogWarning("Cannot bind to an additional routing key unless consuming a queue already");
                    return;
                }

                await Channel.QueueBindAsync(QueueName, ExchangeName, routingKey, cancellationToken: cancellationToken).ConfigureAwait(false);
                _additionalRoutingKeys.Enqueue(routingKey);
            }
            finally
            {
                _syncRoot.Release();
            }
        }


        /// <summary>
        ///     Deserializes the body into <typeparamref name="T" />
        /// </summary>
        protected T GetMessageFromBody(byte[] body)
        {
            if (typeof(Google.Protobuf.IMessage).IsAssignableFrom(typeof(T)))
            {
                // T needs a public parameterless constructor; MergeFrom fills the new instance
                // from the wire bytes.
                var message = Activator.CreateInstance<T>() as Google.Protobuf.IMessage;
                message?.MergeFrom(body);
                return (T)message;
            }

            return JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(body), SerializerSettings);
        }

        public virtual void Dispose()
        {
            _log.LogInformation("Destroying message receiver");
            // Clearing the event drops all subscribers, so deliveries still arriving reach no
            // handler.
            MessageReceived = null;
            Channel?.Dispose();
            // The connection handed to the constructor is owned and disposed here.
            Connection?.Dispose();
            _syncRoot.Dispose();
        }

        protected IConnection Connection { get; }

        protected bool DurableQueue { get; set; }

        public IChannel Channel { get; private set; }

        public string ExchangeName { get; }

        public string QueueName { get; set; }

        public string RoutingKey { get; }

        public string[] AdditionalRoutingKeys => _additionalRoutingKeys.ToArray();

        public event EventHandler<MessageContext<T>> MessageReceived;
    }
}
