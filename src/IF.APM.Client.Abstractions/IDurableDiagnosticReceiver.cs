namespace IF.APM.Client.Abstractions
{
    /// <summary>
    ///     A receiver whose queue outlives it, acknowledging each message once it is handled
    /// </summary>
    public interface IDurableDiagnosticReceiver<T> : IDiagnosticReceiver<T>
    {
    }
}
