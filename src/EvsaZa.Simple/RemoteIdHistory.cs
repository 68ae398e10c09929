using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ozeki.Ext.EvsaZa.Core;

namespace EvsaZa.Simple.App;

/// <summary>One saved Remote ID with the password used last time it was entered.</summary>
public sealed class RemoteIdEntry
{
    public string Id { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public DateTimeOffset LastAccessUtc { get; set; }

    [JsonIgnore]
    public string Display => RemoteIdText.Format(Id);

    public override string ToString() => Display;
}

/// <summary>The most recent Remote IDs, newest first, persisted between sessions.</summary>
internal sealed class RemoteIdHistory
{
    /// <summary>
    /// Touch trims the list to this size, and Load stops adding entries once it is reached.
    /// </summary>
    public const int MaxEntries = 50;
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string _filePath;

    public ObservableCollection<RemoteIdEntry> Entries { get; } = new();

    public RemoteIdHistory()
    {
        // The history lives next to the server ID file. The data directory is used when that path
        // has no directory part.
        var directory = Path.GetDirectoryName(AppPaths.ServerIdFile) ?? AppPaths.DataDirectory;
        _filePath = Path.Combine(directory, "RemoteIDs.json");
        Load();
    }

    public void Touch(string id, string? password = null)
    {
        // IDs are kept as digits only, so a formatted and an unformatted ID match the same entry.
        // Input with no digits is ignored.
        var digits = RemoteIdText.DigitsOnly(id);
        if (digits.Length == 0)
        {
            return;
        }

        var existing = Entries.FirstOrDefault(entry => entry.Id == digits);
        // A missing password keeps the one already stored for this ID instead of erasing it.
        var storedPassword = !string.IsNullOrEmpty(password)
            ? password
            : existing?.Password ?? string.Empty;
        if (existing is not null)
        {
            Entries.Remove(existing);
        }

        // The entry is put back at index 0 so the list stays newest first. The fresh time stamp
        // keeps that order after the next Load.
        Entries.Insert(0, new RemoteIdEntry
        {
            Id = digits,
            Password = storedPassword,
            LastAccessUtc = DateTimeOffset.UtcNow,
        });
        while (Entries.Count > MaxEntries)
        {
            Entries.RemoveAt(Entries.Count - 1);
        }

        Save();
    }

    public void Remove(RemoteIdEntry entry)
    {
        if (Entries.Remove(entry))
        {
            Save();
        }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_filePath))
            {
                return;
            }

            List<RemoteIdEntry>? loaded = JsonSerializer.Deserialize<List<RemoteIdEntry>>(File.ReadAllText(_filePath), JsonOptions);
            if (loaded is null)
            {
                return;
            }

            // Sorting by LastAccessUtc makes the newest copy of a duplicated ID win. It also keeps
            // the list newest first whatever the order in the file.
            foreach (var entry in loaded.Where(entry => !string.IsNullOrWhiteSpace(entry.Id)).OrderByDescending(entry => entry.LastAccessUtc))
            {
                var digits = RemoteIdText.DigitsOnly(entry.Id);
                if (digits.Length == 0 || Entries.Any(existing => existing.Id == digits))
                {
                    continue;
                }

                entry.Id = digits;
                // Passwords are plain text in memory, and only Save encrypts them.
                entry.Password = UnprotectPassword(entry.Password);
                Entries.Add(entry);
                if (Entries.Count >= MaxEntries)
                {
                    break;
                }
            }
        }
        catch
        {
            // A damaged history file should never block startup.
        }
    }

    private void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Copies are serialized so the entries bound to the UI keep their plain-text
            // passwords.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(Entries.Select(entry => new RemoteIdEntry
            {
                Id = entry.Id,
                Password = ProtectPassword(entry.Password),
                LastAccessUtc = entry.LastAccessUtc,
            }).ToList(), JsonOptions));
        }
        catch
        {
            // Keep the app usable even if the history file cannot be written.
        }
    }

    /// <summary>
    /// Encrypts a password for this Windows user (DPAPI) before it is written to disk. Other systems
    /// have no such store, so there the password is not written at all.
    /// </summary>
    internal static string ProtectPassword(string password)
    {
        // An empty password also yields an empty string, so nothing is encrypted for it.
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(password))
        {
            return string.Empty;
        }

        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
    }

    /// <summary>Decrypts a saved password; a file written before passwords were encrypted holds it as text.</summary>
    internal static string UnprotectPassword(string stored)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(stored))
        {
            return stored;
        }

        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            // Text that is not Base64, or that does not decrypt for this user, is returned
            // unchanged and used as a plain-text password.
            return stored;
        }
    }
}
