namespace SelnoNex.Core
{
    public enum AuthKind { Password, PrivateKey, KeyThenPassword }

    /// <summary>
    /// Result of checking a private key with an optional passphrase.
    /// </summary>
    internal enum KeyProbeStatus
    {
        Ok,
        NeedsPassphrase,
        WrongPassphrase,
        Invalid
    }
}
