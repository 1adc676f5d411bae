/*
 * Settings read by ConnectionFactory.GetConnectionAsync to open a connection: credentials, TLS
 * switches and client naming, plus the encryption keys and message version that clients are built
 * with.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using IF.Encryption;
using RabbitMQ.Client;

namespace IF.APM.Client.Direct
{
    public class DirectConnectionInformation
    {
        public string Name { get; set; }
        public Uri Uri { get; set; }
        /// <summary>
        /// Consulted only when Tls is true.
        /// </summary>
        public bool IgnoreTlsErrors { get; set; } = false;
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Exchange { get; set; }
        public Func<AddressFamily, ITcpClient> SocketFactory { get; set; }
        public string Category { get; set; } = "Client";
        public bool Tls { get; set; } = true;
        public string VirtualHost { get; set; } = "/";
        public IReadOnlyList<EncryptionKeyInfo> EncryptionKeys { get; set; }
        public string MessageVersion { get; set; }
    }
}
