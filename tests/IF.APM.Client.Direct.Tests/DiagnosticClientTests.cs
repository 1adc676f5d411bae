/*
 * Round-trip tests of the diagnostic clients against the local broker. Each test declares its own
 * exchange, starts an Inbox receiver on it and only then sends, so the receiver is bound before
 * any message is published. They cover JSON and protobuf bodies, routing keys built from the full
 * type name and extra components, and choosing the encryption key. They also cover binding
 * strategies, additional routing keys, ordered delivery from HighSpeedDiagnosticClient, its retry
 * delay on a closed connection, and requeueing by the durable receiver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Google.Protobuf.WellKnownTypes;
using IF.APM.Client.Abstractions;
using IF.APM.Client.Direct.Receiver;
using IF.Encryption;
using Microsoft.Extensions.Logging.Abstractions;
using RabbitMQ.Client;
using Xunit;

namespace IF.APM.Client.Direct.Tests
{
    public class DiagnosticClientTests
    {
        /// <summary>
        /// Each client gets a new connection of its own.
        /// </summary>
        private static async Task<SparseDiagnosticClient> SparseClientAsync(string exchange,
            IReadOnlyList<EncryptionKeyInfo> encryptionKeys = null, string messageVersion = null)
        {
            return new SparseDiagnosticClient(NullLogger.Instance, await Broker.ConnectAsync(), exchange,
                encryptionKeys, messageVersion);
        }

        [Fact]
        public async Task Sparse_client_sends_json_with_headers_and_routing_key_components()
        {
            var exchange = await Broker.NewExchangeAsync();
            using var inbox = await Inbox<Note>.StartAsync(exchange);
            using var client = await SparseClientAsync(exchange);

            await client.SendAsync(new Note { Text = "hello", Number = 7 },
                new MessageHeaders(new Dictionary<string, string> { ["origin"] = "tests" }), new[] { "a", "b" });
#pragma warning disable CS0618
            await client.SendTraceAsync(new Note { Text = "trace" });
            await client.SendLogAsync(new Note { Text = "log" });
#pragma warning restore CS0618

            var context = inbox.Next();
            Assert.Equal(("hello", 7), (context.Message.Text, context.Message.Number));
            // The routing key is the full type name with each component appended after a dot: a
            // Note sent with a and b gives IF.APM.Client.Direct.Tests.Note.a.b.
            Assert.Equal(typeof(Note).FullName + ".a.b", context.RoutingKey);
            // With no keys and no message version, the client adds no headers of its own, so the
            // caller's one header is all that arrives.
            Assert.Equal(new[] { KeyValuePair.Create("origin", "tests") }, context.Headers);
            Assert.Equal("trace", inbox.Next().Message.Text);
            Assert.Equal("log", inbox.Next().Message.Text);
        }

        [Fact]
        public async Task High_speed_client_delivers_every_message_in_order_even_when_disposed_at_once()
        {
            var exchange = await Broker.NewExchangeAsync();
            using var inbox = await Inbox<Note>.StartAsync(exchange);
            // Not in a using: Dispose is called right after the last send, and all 20 messages
            // must still arrive, in the order they were sent.
            var client = new HighSpeedDiagnosticClient(NullLogger.Instance, await Broker.ConnectAsync(), exchange);

            var texts = Enumerable.Range(1, 20).Select(i => "message " + i).ToArray();
            foreach (var text in texts)
                await client.SendAsync(new Note { Text = text });
            client.Dispose();

            Assert.Equal(texts, texts.Select(_ => inbox.Next().Message.Text).ToArray());
        }

        [Fact]
        public async Task High_speed_client_waits_before_it_retries_a_closed_connection()
        {
            var log = new ErrorCountingLogger();
            var connection = await Broker.ConnectAsync();
            using var client = new HighSpeedDiagnosticClient(log, connection, await Broker.NewExchangeAsync());

            // The connection is closed under the client, so the send below cannot publish and the
            // client logs errors while it retries.
            await connection.CloseAsync();
            await client.SendAsync(new Note { Text = "lost" });
            await Task.Delay(TimeSpan.FromSeconds(1.5));

            // One to three errors in 1.5 seconds shows that the retries are spaced apart; retrying
            // at once would log far more.
            Assert.InRange(log.Errors, 1, 3);
        }

        [Fact]
        public async Task Protobuf_message_is_sent_and_received_as_protobuf()
        {
            var exchange = await Broker.NewExchangeAsync();
            using var inbox = await Inbox<StringValue>.StartAsync(exchange);
            using var client = await SparseClientAsync(exchange);

            await client.SendAsync(new StringValue { Value = "protobuf" });

            var context = inbox.Next();
            Assert.Equal("protobuf", context.Message.Value);
            // No components were given, so the routing key is the full type name alone.
            Assert.Equal(typeof(StringValue).FullName, context.RoutingKey);
        }

        [Fact]
        public async Task Encrypted_message_is_read_by_key_version_then_by_trying_each_key()
        {
            // The sender holds keys 1 and 2 and message version 2.0; the ekv header checked below
            // shows that it encrypts with key version 1.
            var key = RandomNumberGenerator.GetBytes(32);
            var senderKeys = new[]
            {
                new EncryptionKeyInfo { Version = 1, Key = key },
                new EncryptionKeyInfo { Version = 2, Key = RandomNumberGenerator.GetBytes(32) }
            };

            // Each case gets a fresh exchange and inbox; the client is disposed after its one
            // send, and the caller disposes the inbox.
            async Task<Inbox<Note>> SendToAsync(params EncryptionKeyInfo[] receiverKeys)
            {
                var exchange = await Broker.NewExchangeAsync();
                var inbox = await Inbox<Note>.StartAsync(exchange, encryptionKeys: receiverKeys);
                using var client = await SparseClientAsync(exchange, senderKeys, "2.0");
                await client.SendAsync(new Note { Text = "secret" });
                return inbox;
            }

            // Version 1 matches the ekv header, so decryption goes by version even though a random
            // version 3 key is listed first.
            using (var inbox = await SendToAsync(new EncryptionKeyInfo { Version = 3, Key = RandomNumberGenerator.GetBytes(32) },
                       new EncryptionKeyInfo { Version = 1, Key = key }))
            {
                var context = inbox.Next();
                Assert.Equal("secret", context.Message.Text);
                Assert.Equal(new Dictionary<string, string> { ["mv"] = "2.0", ["ekv"] = "1" },
                    context.Headers.ToDictionary(header => header.Key, header => header.Value));
            }

            // No key has version 1, but version 9 holds the same bytes, so trying each key in turn
            // still decrypts.
            using (var inbox = await SendToAsync(new EncryptionKeyInfo { Version = 9, Key = key }))
                Assert.Equal("secret", inbox.Next().Message.Text);

            // Version 2 here has different bytes from the sender's key 1, so no key works and
            // nothing is handed on.
            using (var inbox = await SendToAsync(new EncryptionKeyInfo { Version = 2, Key = RandomNumberGenerator.GetBytes(32) }))
                inbox.AssertNoneArrives();
        }

        [Fact]
        public async Task Binding_strategy_decides_which_routing_keys_reach_the_receiver()
        {
            // messages that must not arrive are sent first: were one routed to the queue, it would come before the last
            async Task AssertOnlyLastArrivesAsync(BindingStrategy bindingStrategy, params string[][] routingKeyComponents)
            {
                var exchange = await Broker.NewExchangeAsync();
                using var inbox = await Inbox<Note>.StartAsync(exchange, bindingStrategy);
                using var client = await SparseClientAsync(exchange);
                foreach (var components in routingKeyComponents)
                    await client.SendAsync(new Note { Text = string.Join(".", components) }, null, components);

                Assert.Equal(string.Join(".", routingKeyComponents.Last()), inbox.Next().Message.Text);
            }

            // Exact: Note.x is not delivered but the bare type name is, and its text is empty.
            await AssertOnlyLastArrivesAsync(BindingStrategy.Exact, new[] { "x" }, new string[0]);
            // One: only exactly one component after the type name is delivered, and none or two
            // are not, so only Note.x arrives.
            await AssertOnlyLastArrivesAsync(BindingStrategy.One, new string[0], new[] { "x", "y" }, new[] { "x" });
        }

        [Fact]
        public async Task Additional_routing_key_is_bound_only_once_consuming()
        {
            var exchange = await Broker.NewExchangeAsync();
            // Constructed without starting, so the first binding below happens before StartAsync.
            using var inbox = new Inbox<Note>(await Broker.ConnectAsync(), exchange, BindingStrategy.Exact);
            using var client = await SparseClientAsync(exchange);

            await inbox.Receiver.BindToAdditionalRoutingKeyAsync(typeof(Note).FullName + ".before");
            await inbox.Receiver.StartAsync();
            await inbox.Receiver.BindToAdditionalRoutingKeyAsync(typeof(Note).FullName + ".after");
            await client.SendAsync(new Note { Text = "before" }, null, new[] { "before" });
            await client.SendAsync(new Note { Text = "after" }, null, new[] { "after" });

            var context = inbox.Next();
            // The key bound before the start is not kept: "before", sent first, never arrives, and
            // AdditionalRoutingKeys lists only the key bound after the start.
            Assert.Equal(("after", typeof(Note).FullName + ".after"), (context.Message.Text, context.RoutingKey));
            Assert.Equal(new[] { typeof(Note).FullName + ".after" }, inbox.Receiver.AdditionalRoutingKeys);
        }

        [Fact]
        public async Task Durable_receiver_requeues_a_message_whose_handler_throws_once_and_acknowledges_a_handled_one()
        {
            var exchange = await Broker.NewExchangeAsync();
            using var client = await SparseClientAsync(exchange);
            var deliveries = 0;

            // The handler always throws for "always fails", and the || skips the counter for that
            // text. So deliveries counts only other texts and throws on the first of them. "first"
            // fails once (1), its redelivery is handled (2), and "second" (3) is handled too.
            using (var inbox = await Inbox<Note>.StartAsync(exchange, handler: context =>
                   {
                       if (context.Message.Text == "always fails" || Interlocked.Increment(ref deliveries) == 1)
                           throw new InvalidOperationException("handler failed");
                   }))
            {
                // requeued once, then dropped
                await client.SendAsync(new Note { Text = "always fails" });
                // Tuple elements are evaluated left to right, so the fresh delivery is taken
                // before its redelivery.
                Assert.Equal((false, true), (inbox.Next().Redelivered, inbox.Next().Redelivered));
                inbox.AssertNoneArrives();

                await client.SendAsync(new Note { Text = "first" });
                Assert.False(inbox.Next().Redelivered);
                var again = inbox.Next();
                Assert.Equal(("first", true), (again.Message.Text, again.Redelivered));

                // deliveries are handled one at a time: "first" was acknowledged before "second" is handed on
                await client.SendAsync(new Note { Text = "second" });
                Assert.Equal("second", inbox.Next().Message.Text);
            }

            // A second inbox on the same exchange. Taking every message up to "third" also checks
            // anything left over, and "first", which was acknowledged once handled, must not come
            // back.
            using (var inbox = await Inbox<Note>.StartAsync(exchange))
            {
                await client.SendAsync(new Note { Text = "third" });
                var texts = new List<string>();
                do texts.Add(inbox.Next().Message.Text);
                while (texts[^1] != "third");
                Assert.DoesNotContain("first", texts);
            }
        }
    }
}
