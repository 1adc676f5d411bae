/*
 * Shared publishing steps for clients that send diagnostic messages to a RabbitMQ topic exchange.
 * A derived SendAsync gets a channel and calls EnsureTopicExistsAsync. It then fills a
 * BasicProperties with caller headers, the expiration and protocol headers, builds the body with
 * GetMessageBody and publishes under the key from GetRoutingKey. The exchange is declared at most
 * once per instance, guarded by a semaphore and a volatile flag shared by all callers. With keys
 * configured, the body is encrypted with the first key, and the "ekv" header carries that same
 * key's version so receivers can pick it.
 */
using IF.APM.Client.Abstractions;
using IF.Encryption;
using Google.Protobuf;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IF.APM.Client.Direct
{
    /// <summary>
    ///     A base implementation for sending diagnostic messages
    /// </summary>
    public abstract class DiagnosticClientBase : IDiagnosticClient
    {
        private readonly ILogger _log;
        /// <summary>
        /// Lets one caller at a time declare the exchange; it is released in a finally block and
        /// disposed in Dispose.
        /// </summary>
        private readonly SemaphoreSlim _topicSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Volatile so the unlocked first check sees a true written on another thread.
        /// </summary>
        private volatile bool _topicDeclared;
        /// <summary>
        /// Only index 0 is used when sending, both to encrypt and to fill "ekv"; null or empty
        /// sends plain bodies.
        /// </summary>
        private readonly IReadOnlyList<EncryptionKeyInfo> _encryptionKeys;
        private readonly string _messageVersion;

        /// <param name="encryptionKeys">When specified, messages will be encrypted with the first key.</param>
        protected DiagnosticClientBase(ILogger log,
            IConnection connection,
            string exchangeName,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null,
            string messageVersion = null)
        {
            _log = log;
            Connection = connection;
            Exchange = exchangeName;
            _encryptionKeys = encryptionKeys;
            _messageVersion = messageVersion;
        }

        /// <summary>
        ///     Defaults to 5 minutes.
        /// </summary>
        public TimeSpan DefaultMessageExpiration { get; set; } = TimeSpan.FromMinutes(5);

        public JsonSerializerSettings SerializerSettings { get; set; } = new JsonSerializerSettings();

        protected string Exchange { get; }

        protected IConnection Connection { get; }

        /// <summary>
        ///     Declares the topic, if it has not been declared during this instances lifetime.
        /// </summary>
        /// <param name="channel">The channel on which to declare the topic</param>
        protected async Task EnsureTopicExistsAsync(IChannel channel, CancellationToken cancellationToken = default)
        {
            // The double check means the fast path skips the semaphore once the exchange is
            // declared. The inner check stops a waiter from declaring again after the first caller
            // succeeded.
            if (_topicDeclared) return;
            await _topicSemaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (_topicDeclared) return;
                await channel.ExchangeDeclareAsync(exchange: Exchange,
                    type: ExchangeType.Topic,
                    durable: true,
                    autoDelete: false,
                    arguments: null,
                    cancellationToken: cancellationToken).ConfigureAwait(false);

                // Set only after the declaration succeeds, so a thrown or cancelled
                // ExchangeDeclareAsync is retried on the next call.
                _topicDeclared = true;
            }
            finally
            {
                _topicSemaphore.Release();
            }
        }

        /// <summary>
        ///     Applies the expiration value to the properties.
        /// </summary>
        protected void ApplyExpirationToProperties<T>(T message, BasicProperties properties)
        {
            // RabbitMQ takes the per-message TTL as a millisecond string, so the default five
            // minutes becomes "300000". Invariant culture keeps a fractional 1.5 ms as "1.5" under
            // any locale.
            properties.Expiration = DefaultMessageExpiration.TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        ///     Will iterate through headers and apply them to the basic properties
        /// </summary>
        protected void ApplyHeadersToProperties(IMessageHeaders headers, BasicProperties properties)
        {
            if (headers != null)
            {
                // Add is used, so a repeated key throws ArgumentException. That includes a caller
                // header named "mv" or "ekv" when ApplyProtocolHeaders writes that key later.
                properties.Headers ??= new Dictionary<string, object>();

                foreach (var header in headers)
                    properties.Headers.Add(new KeyValuePair<string, object>(header.Key,
                        Encoding.UTF8.GetBytes(header.Value)));
            }
        }

        /// <summary>
        ///     Adds protocol-level headers (mv, ekv) to the message properties.
        /// </summary>
        protected void ApplyProtocolHeaders(BasicProperties properties)
        {
            // Headers is created only when a version or a key will be written, so it stays null
            // when there is neither.
            if (_messageVersion != null || (_encryptionKeys != null && _encryptionKeys.Count > 0))
                properties.Headers ??= new Dictionary<string, object>();
            if (_messageVersion != null)
                properties.Headers!.Add("mv", Encoding.UTF8.GetBytes(_messageVersion));
            // A first key with Version 3 yields an "ekv" value of the UTF-8 bytes of "3".
            // DecryptBody on the receiving side parses this value back to choose the key.
            if (_encryptionKeys != null && _encryptionKeys.Count > 0)
                properties.Headers!.Add("ekv",
                    Encoding.UTF8.GetBytes(_encryptionKeys[0].Version.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>
        ///     Serializes the message into a <see cref="byte" /> array, encrypting it if encryption keys are configured.
        /// </summary>
        protected byte[] GetMessageBody<T>(T message)
        {
            byte[] body;
            // Protobuf messages use their binary wire format; anything else becomes JSON under
            // SerializerSettings, encoded as UTF-8.
            if (message is Google.Protobuf.IMessage protobufMessage)
            {
                body = protobufMessage.ToByteArray();
            }
            else
            {
                var serialized = JsonConvert.SerializeObject(message, SerializerSettings);
                body = Encoding.UTF8.GetBytes(serialized);
            }

            // Encryption wraps whichever body was produced, so receivers decrypt before choosing
            // between protobuf and JSON.
            if (_encryptionKeys != null && _encryptionKeys.Count > 0)
                body = AesGcmProvider.Encrypt(body, _encryptionKeys[0].Key);

            return body;
        }

        public virtual void Dispose()
        {
            _topicSemaphore.Dispose();
            // The connection handed to the constructor is disposed here, so the client owns it.
            Connection?.Dispose();
        }

        /// <summary>
        ///     Gets the routing key used when publishing or sub/pub messages.
        /// </summary>
        protected virtual string GetRoutingKey<T>(T message)
        {
            // The runtime type is used, not T, so an object sent through a base-typed variable
            // routes under its own full name; a null message throws NullReferenceException.
            return message.GetType().FullName ?? message.GetType().Name;
        }

        /// <inheritdoc />
        [Obsolete("Use SendAsync")]
        public virtual async Task SendTraceAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default)
        {
            await SendAsync(message, headers, additionalRoutingKeyComponents, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        [Obsolete("Use SendAsync")]
        public virtual async Task SendLogAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default)
        {
            await SendAsync(message, headers, additionalRoutingKeyComponents, cancellationToken)
                .ConfigureAwait(false);
        }

        /// <inheritdoc />
        public abstract Task SendAsync<T>(T message, IMessageHeaders headers = null,
            IEnumerable<string> additionalRoutingKeyComponents = null, CancellationToken cancellationToken = default);
    }
}
