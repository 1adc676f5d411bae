using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct.Receiver;
using IF.Encryption;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using Xunit;

namespace IF.APM.Client.Direct.Tests
{
    public class Note
    {
        public string Text { get; set; }
        public int Number { get; set; }
    }

    /// <summary>
    ///     The local broker that scripts/start-broker.sh starts
    /// </summary>
    internal static class Broker
    {
        /// <summary>
        /// Plain AMQP without TLS; a caller that needs TLS sets the Tls and IgnoreTlsErrors fields
        /// itself, as the TLS test does.
        /// </summary>
        public static DirectConnectionInformation Information(string uri = "amqp://localhost:5672")
        {
            return new DirectConnectionInformation
            {
                Uri = new Uri(uri), UserName = "guest", Password = "guest", Tls = false, Name = "Tests"
            };
        }

        public static Task<IConnection> ConnectAsync()
        {
            return ConnectionFactory.GetConnectionAsync(Information());
        }

        /// <summary>
        ///     A new exchange of the test's own, declared as the clients declare it.
        /// </summary>
        public static async Task<string> NewExchangeAsync()
        {
            // A GUID in N format is 32 hex digits, so each call gets an exchange that no other
            // test uses. Because the exchange is durable and not auto-deleted, it stays on the
            // broker after this connection and channel are disposed.
            var exchange = "if.apm.tests." + Guid.NewGuid().ToString("N");
            using var connection = await ConnectAsync();
            using var channel = await connection.CreateChannelAsync();
            await channel.ExchangeDeclareAsync(exchange, ExchangeType.Topic, durable: true, autoDelete: false);
            return exchange;
        }
    }

    /// <summary>
    ///     A durable receiver that keeps what it receives for the test to take.
    /// </summary>
    internal sealed class Inbox<T> : IDisposable
    {
        /// <summary>
        /// The receiver's handler fills this and Next drains it on the test thread;
        /// BlockingCollection makes that hand-over thread-safe.
        /// </summary>
        private readonly BlockingCollection<MessageContext<T>> _received = new BlockingCollection<MessageContext<T>>();

        public Inbox(IConnection connection, string exchange, BindingStrategy? bindingStrategy = null,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null, Action<MessageContext<T>> handler = null)
        {
            Receiver = new DurableDiagnosticReceiver<T>(NullLogger.Instance, connection, exchange, bindingStrategy,
                encryptionKeys: encryptionKeys);
            Receiver.MessageReceived += (sender, context) =>
            {
                // The delivery is recorded before the handler runs, so it still shows up when the
                // handler throws, and the requeue test depends on this.
                _received.Add(context);
                handler?.Invoke(context);
            };
        }

        public DurableDiagnosticReceiver<T> Receiver { get; }

        /// <summary>
        /// Connects and starts in one step; the returned inbox owns the receiver and must be
        /// disposed.
        /// </summary>
        public static async Task<Inbox<T>> StartAsync(string exchange, BindingStrategy? bindingStrategy = null,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null, Action<MessageContext<T>> handler = null)
        {
            var inbox = new Inbox<T>(await Broker.ConnectAsync(), exchange, bindingStrategy, encryptionKeys, handler);
            await inbox.Receiver.StartAsync();
            return inbox;
        }

        /// <summary>
        ///     The next message received, waiting five seconds at most.
        /// </summary>
        public MessageContext<T> Next()
        {
            Assert.True(_received.TryTake(out var context, TimeSpan.FromSeconds(5)), "no message arrived");
            return context;
        }

        public void AssertNoneArrives()
        {
            // A pass only shows that nothing arrived within one second.
            Assert.False(_received.TryTake(out _, TimeSpan.FromSeconds(1)), "a message arrived");
        }

        public void Dispose()
        {
            Receiver.Dispose();
        }
    }

    internal sealed class ErrorCountingLogger : ILogger
    {
        private int _errors;

        public int Errors => _errors;

        public IDisposable BeginScope<TState>(TState state) => null;

        /// <summary>
        /// Every level reaches Log, where only Error increases the count.
        /// </summary>
        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception,
            Func<TState, Exception, string> formatter)
        {
            // Interlocked keeps the count exact when several threads log at once.
            if (logLevel == LogLevel.Error) Interlocked.Increment(ref _errors);
        }
    }
}
