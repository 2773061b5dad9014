/*
 * Keeps credentials in memory per account name, compared ordinally, and can mark names as denied
 * to simulate locked entries.
 */
using System.Collections.Concurrent;
using System.Linq;
using AICockpit.Core.Abstractions;

namespace AICockpit.Core;

public sealed class InMemoryCredentialStore : ICredentialStore
{
    private readonly ConcurrentDictionary<string, byte[]> eintraege = new(StringComparer.Ordinal);

    /// <summary>Namen, die wie gesperrte Einträge gelesen werden.</summary>
    public ISet<string> Verweigert { get; } = new HashSet<string>(StringComparer.Ordinal);

    public CredentialLookup Inspect(string account)
    {
        // Denied names win even over stored entries.
        if (Verweigert.Contains(account))
            return new CredentialLookup.Denied("access-denied");

        if (!eintraege.TryGetValue(account, out var data))
            return new CredentialLookup.Missing();

        // Reads and writes copy the bytes, so callers cannot change stored data through their
        // arrays.
        return new CredentialLookup.Found(data.ToArray());
    }

    public bool Write(byte[] data, string account)
    {
        eintraege[account] = data.ToArray();
        return true;
    }

    public bool Delete(string account)
        => eintraege.TryRemove(account, out _);
}
