/*
 * Sends each command-line text as a Note through a SparseDiagnosticClient and waits for a
 * DurableDiagnosticReceiver, on a second connection, to hand each one back. Both sides take the
 * exchange, keys and message version from one DirectConnectionInformation, so they agree. The
 * exchange is declared and the receiver started before anything is sent, so no message is
 * published before the receiver is bound. Main returns 0 once every text arrives, and 1 on bad
 * usage or after ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct.Receiver;
using IF.Encryption;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;

namespace IF.APM.Client.Direct.Example
{
    /// <summary>
    ///     The example's own message type
    /// </summary>
    public class Note
    {
        public string Text { get; set; }
    }

    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: IF.APM.Client.Direct.Example [amqp://localhost:5672 | amqps://localhost:5671] MESSAGE...");
                return 1;
            }

            var uriGiven = args[0].StartsWith("amqp", StringComparison.OrdinalIgnoreCase);
            var uri = new Uri(uriGiven ? args[0] : "amqp://localhost:5672");
            var texts = args.Skip(uriGiven ? 1 : 0).ToArray();
            // A fresh 32-byte key is made on each run, and client and receiver get the same array,
            // so the receiver can decrypt what the client sends.
            var information = new DirectConnectionInformation
            {
                Name = "Example",
                Uri = uri,
                UserName = "guest",
                Password = "guest",
                Tls = uri.Scheme == "amqps",
                IgnoreTlsErrors = true, // the local broker's certificate is self-signed
                Exchange = "if.apm.example",
                EncryptionKeys = new[] { new EncryptionKeyInfo { Version = 1, Key = RandomNumberGenerator.GetBytes(32) } },
                MessageVersion = "1"
            };

            var clientConnection = await ConnectionFactory.GetConnectionAsync(information).ConfigureAwait(false);
            // the receiver binds to the exchange that a client declares: declare it first, as the clients do
            using (var channel = await clientConnection.CreateChannelAsync().ConfigureAwait(false))
                await channel.ExchangeDeclareAsync(information.Exchange, ExchangeType.Topic, durable: true, autoDelete: false).ConfigureAwait(false);

            using var client = new SparseDiagnosticClient(NullLogger.Instance, clientConnection,
                information.Exchange, information.EncryptionKeys, information.MessageVersion);
            // The receiver gets a connection from its own GetConnectionAsync call and does not
            // share the client's.
            using var receiver = new DurableDiagnosticReceiver<Note>(NullLogger.Instance,
                await ConnectionFactory.GetConnectionAsync(information).ConfigureAwait(false),
                information.Exchange, encryptionKeys: information.EncryptionKeys);

            var received = 0;
            // RunContinuationsAsynchronously keeps Main from resuming inline on the handler's
            // thread when TrySetResult is called.
            var allReceived = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            receiver.MessageReceived += (sender, context) =>
            {
                var headers = string.Join(", ", context.Headers.Select(header => $"{header.Key}={header.Value}"));
                Console.WriteLine($"received {context.RoutingKey}: {context.Message.Text} ({headers})");
                // Interlocked keeps the count exact if handlers run concurrently; unlike
                // SetResult, TrySetResult does not throw on a task that is already complete.
                if (Interlocked.Increment(ref received) == texts.Length) allReceived.TrySetResult(true);
            };
            await receiver.StartAsync().ConfigureAwait(false);

            foreach (var text in texts)
                await client.SendAsync(new Note { Text = text },
                    new MessageHeaders(new Dictionary<string, string> { { "sender", Environment.MachineName } }),
                    new[] { "example" }).ConfigureAwait(false);

            // Whichever task finishes first wins: if two of three texts arrive within ten seconds,
            // the delay wins and "received 2 of 3 messages" is printed.
            if (await Task.WhenAny(allReceived.Task, Task.Delay(TimeSpan.FromSeconds(10))).ConfigureAwait(false) != allReceived.Task)
            {
                Console.Error.WriteLine($"received {received} of {texts.Length} messages");
                return 1;
            }

            // let the last acknowledgement reach the broker before the receiver closes its channel
            await Task.Delay(TimeSpan.FromMilliseconds(200)).ConfigureAwait(false);
            return 0;
        }
    }
}
