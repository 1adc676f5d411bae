/*
 * Checks ConnectionFactory against the local broker. It covers the client-provided connection name
 * built from category and name, and the plain "Failed to create connection" error for a wrong
 * password or for a TLS certificate that does not validate, unless IgnoreTlsErrors is set.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace IF.APM.Client.Direct.Tests
{
    public class ConnectionFactoryTests
    {
        [Fact]
        public async Task Connection_is_named_by_category_and_name()
        {
            var information = Broker.Information();
            information.Category = "Tests";
            information.Name = "Connect";
            using (var connection = await ConnectionFactory.GetConnectionAsync(information))
                Assert.Equal("IF.APM:Tests:Connect", connection.ClientProvidedName);

            // An empty name drops its segment: the category Tests alone gives IF.APM:Tests, with
            // no trailing colon.
            information.Name = "";
            using (var connection = await ConnectionFactory.GetConnectionAsync(information))
                Assert.Equal("IF.APM:Tests", connection.ClientProvidedName);
        }

        [Fact]
        public async Task Wrong_password_fails_to_create_connection()
        {
            var information = Broker.Information();
            information.Password = "wrong";

            // ThrowsAsync<Exception> passes only for exactly Exception and not for a subclass, so
            // this also fixes the thrown type.
            var exception = await Assert.ThrowsAsync<Exception>(() => ConnectionFactory.GetConnectionAsync(information));
            Assert.Equal("Failed to create connection", exception.Message);
        }

        [Fact]
        public async Task Tls_to_a_self_signed_certificate_connects_only_when_ignoring_tls_errors()
        {
            // Port 5671 serves TLS with a self-signed certificate, so validation fails until
            // errors are ignored.
            var information = Broker.Information("amqps://localhost:5671");
            information.Tls = true;

            var exception = await Assert.ThrowsAsync<Exception>(() => ConnectionFactory.GetConnectionAsync(information));
            Assert.Equal("Failed to create connection", exception.Message);

            information.IgnoreTlsErrors = true;
            using var connection = await ConnectionFactory.GetConnectionAsync(information);
            Assert.True(connection.IsOpen);
        }
    }
}
