using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Cashier.Billing;

/// <summary>
/// The plugin's own store: one JSON file of <see cref="StoreData"/> in the folder it is given, loaded
/// once and written after every change. Reads and writes run under one lock.
/// </summary>
public sealed class SubscriptionStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object _lock = new();
    private readonly string _path;
    private readonly StoreData _data;

    public SubscriptionStore(string folder)
    {
        _path = Path.Combine(folder, "subscriptions.json");
        _data = File.Exists(_path)
            ? JsonSerializer.Deserialize<StoreData>(File.ReadAllBytes(_path), Json) ?? new StoreData()
            : new StoreData();
    }

    public T Read<T>(Func<StoreData, T> read)
    {
        lock (_lock)
        {
            return read(_data);
        }
    }

    public void Write(Action<StoreData> change)
        => Write(d =>
        {
            change(d);
            return true;
        });

    /// <summary>Changes the data and saves it before the lock is released.</summary>
    public T Write<T>(Func<StoreData, T> change)
    {
        lock (_lock)
        {
            var result = change(_data);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written aside and then moved over the real file, so a crash mid-write keeps the old one.
            var tmp = _path + ".tmp";
            File.WriteAllBytes(tmp, JsonSerializer.SerializeToUtf8Bytes(_data, Json));
            File.Move(tmp, _path, overwrite: true);
            return result;
        }
    }

    /// <summary>The subscriber of a Jellyfin user; ids are compared ignoring case.</summary>
    public static Subscriber? Find(StoreData d, string userId)
        => d.Subscribers.FirstOrDefault(s => string.Equals(s.UserId, userId, StringComparison.OrdinalIgnoreCase));

    public static Subscriber GetOrAdd(StoreData d, string userId, string username, DateTimeOffset now)
    {
        var sub = Find(d, userId);
        if (sub is null)
        {
            sub = new Subscriber { UserId = userId, Username = username, CreatedAt = now, UpdatedAt = now };
            d.Subscribers.Add(sub);
        }

        return sub;
    }

    public static void Log(StoreData d, DateTimeOffset now, string kind, Subscriber? sub, string text)
        => d.Journal.Add(new JournalEntry { At = now, Kind = kind, Text = text, UserId = sub?.UserId, Username = sub?.Username });
}
