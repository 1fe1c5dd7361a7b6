using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SelnoNex.Core
{
    /// <summary>
    /// Everything kept inside the encrypted vault file. VaultStore serializes it as JSON.
    /// </summary>
    internal sealed class Vault
    {
        /// <summary>
        /// Stored both inside the payload and in the file header; the two must match on unlock.
        /// </summary>
        public string VaultId { get; set; } = Guid.NewGuid().ToString("N");
        public AppSettings Settings { get; set; } = new AppSettings();
        public List<SshHost> Hosts { get; set; } = new List<SshHost>();
        public List<StoredKey> Keys { get; set; } = new List<StoredKey>();
        public List<Snippet> Snippets { get; set; } = new List<Snippet>();

        /// <summary>
        /// An empty id or an id of a deleted key gives null.
        /// </summary>
        public StoredKey? FindKey(string? id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            return Keys.FirstOrDefault(k => k.Id == id);
        }
    }

    internal sealed class AppSettings
    {
        public bool WipeOnFailedAttempts { get; set; }
        public int MaxFailedAttempts { get; set; } = 5;
        public bool AutoConnectOnStart { get; set; } = true;
        public int KeepAliveSeconds { get; set; } = 30;
        public int FontSize { get; set; } = 11;
        /// <summary>
        /// Empty means the built-in monospace font.
        /// </summary>
        public string FontName { get; set; } = "";
        public string TerminalTheme { get; set; } = "calvivio";
        public bool CopyCtrlShift { get; set; } = true;
        public bool CopyRightClick { get; set; } = true;
        public bool CopyOnSelect { get; set; }
        public bool CopyCtrlC { get; set; }
        /// <summary>
        /// Zero turns auto-lock off.
        /// </summary>
        public int AutoLockMinutes { get; set; }
    }

    internal sealed class SshHost
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Group { get; set; } = "";
        public string Address { get; set; } = "";
        public int Port { get; set; } = 22;
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string StartupCommand { get; set; } = "";
        public string Notes { get; set; } = "";
        public bool AutoConnect { get; set; }
        public string Color { get; set; } = "";
        public AuthKind Auth { get; set; }
        public string KeyId { get; set; } = "";
        public DateTime? LastConnectedUtc { get; set; }

        /// <summary>
        /// A blank name shows as user@address.
        /// </summary>
        [JsonIgnore]
        public string DisplayName { get { return string.IsNullOrWhiteSpace(Name) ? Username + "@" + Address : Name; } }

        /// <summary>
        /// A copy with its own id, so it is stored as a separate host.
        /// </summary>
        public SshHost Clone()
        {
            var copy = (SshHost)MemberwiseClone();
            copy.Id = Guid.NewGuid().ToString("N");
            return copy;
        }
    }

    internal sealed class StoredKey
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string PrivatePem { get; set; } = "";
        /// <summary>
        /// Empty means no passphrase is stored.
        /// </summary>
        public string Passphrase { get; set; } = "";
        public string PublicOpenSsh { get; set; } = "";

        [JsonIgnore]
        public bool HasPassphrase { get { return !string.IsNullOrEmpty(Passphrase); } }

        public override string ToString() { return Name; }
    }

    internal sealed class Snippet
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public bool SendEnter { get; set; } = true;

        public Snippet Copy() { return (Snippet)MemberwiseClone(); }

        /// <summary>
        /// The toolbar list shows snippets by name.
        /// </summary>
        public override string ToString() { return Name; }
    }
}
