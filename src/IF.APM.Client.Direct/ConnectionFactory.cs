/*
 * Builds and opens a RabbitMQ connection from a DirectConnectionInformation. Automatic recovery is
 * always enabled, and a custom socket factory is used when one is set. TLS 1.2 is on unless Tls is
 * switched off.
 */
using System;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using RabbitMQ.Client;

namespace IF.APM.Client.Direct
{
    public static class ConnectionFactory
    {
        public static async Task<IConnection> GetConnectionAsync(DirectConnectionInformation connectionInformation, CancellationToken cancellationToken = default)
        {
            // Uri is assigned first, so the user name, password and virtual host set after it
            // replace any carried in the URI, and a null VirtualHost becomes "/". With Category
            // "Client" and Name "Worker" the client name is "IF.APM:Client:Worker"; with a blank
            // Name it is "IF.APM:Client".
            var connectionFactory = new RabbitMQ.Client.ConnectionFactory
            {
                Uri = connectionInformation.Uri,
                UserName = connectionInformation.UserName,
                Password = connectionInformation.Password,
                VirtualHost = connectionInformation.VirtualHost ?? "/",
                AutomaticRecoveryEnabled = true,
                ClientProvidedName = !String.IsNullOrWhiteSpace(connectionInformation.Name)
                    ? $"IF.APM:{connectionInformation.Category}:{connectionInformation.Name}"
                    : $"IF.APM:{connectionInformation.Category}"
            };
            if (connectionInformation.SocketFactory != null)
            {
                connectionFactory.SocketFactory = connectionInformation.SocketFactory;
            }
            if (connectionInformation.Tls)
            {
                // ServerName comes from Uri.Host, so Uri must be set whenever Tls is true; the
                // server certificate is checked against this name.
                connectionFactory.Ssl = new SslOption
                {
                    Enabled = true,
                    ServerName = connectionInformation.Uri.Host,
                    Version = SslProtocols.Tls12
                };
                // Only chain errors and name mismatches are accepted; a missing remote certificate
                // still fails the handshake.
                if (connectionInformation.IgnoreTlsErrors)
                    connectionFactory.Ssl.AcceptablePolicyErrors =
                        System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors |
                        System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch;
            }
            try
            {
                return await connectionFactory.CreateConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Every failure, cancellation included, surfaces as a plain Exception, so callers
                // must read InnerException to tell causes apart.
                throw new Exception("Failed to create connection", ex);
            }
        }
    }
}
