namespace IF.Encryption
{
    /// <summary>
    ///     An encryption key and the version that names it in the message headers
    /// </summary>
    public class EncryptionKeyInfo
    {
        /// <summary>
        /// Matched against the "ekv" header, which is parsed as an invariant-culture integer.
        /// </summary>
        public int Version { get; set; }

        public byte[] Key { get; set; }
    }
}
