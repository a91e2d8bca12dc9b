// Stand-in for the Windows Runtime (Windows.Storage, Windows.Storage.Streams, Windows.ApplicationModel):
// the app's folder is the folder of the running program, and LocalSettings live in a JSON file beside it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();
        private readonly ApplicationDataContainer localSettings =
            new ApplicationDataContainer(Path.Combine(AppContext.BaseDirectory, "LocalSettings.json"));

        public static ApplicationData Current { get { return current; } }

        public ApplicationDataContainer LocalSettings { get { return localSettings; } }
    }

    public sealed class ApplicationDataContainer
    {
        private readonly PersistedPropertySet values;

        internal ApplicationDataContainer(string file)
        {
            values = new PersistedPropertySet(file);
        }

        public IPropertySet Values { get { return values; } }
    }

    /// <summary>Strings, numbers and booleans kept in a file; every change is written at once.</summary>
    internal sealed class PersistedPropertySet : IPropertySet
    {
        private readonly string file;
        private readonly Dictionary<string, object> map = new Dictionary<string, object>();

        internal PersistedPropertySet(string file)
        {
            this.file = file;
            if (File.Exists(file))
            {
                foreach (var item in JsonDocument.Parse(File.ReadAllText(file)).RootElement.EnumerateObject())
                {
                    // Every number comes back as a double after a reload, so a value stored as an
                    // int reads as a double in a later run, whereas the Windows Runtime keeps the
                    // stored type.
                    map[item.Name] = item.Value.ValueKind switch
                    {
                        JsonValueKind.String => item.Value.GetString(),
                        JsonValueKind.Number => item.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        _ => null
                    };
                }
            }
        }

        private void save()
        {
            lock (map)
            {
                File.WriteAllText(file, JsonSerializer.Serialize(map));
            }
        }

        public object this[string key]
        {
            get { lock (map) { return map.TryGetValue(key, out object value) ? value : null; } }
            set
            {
                lock (map)
                {
                    // No limit on names or sizes is checked here, whereas the Windows Runtime
                    // rejects setting names longer than 255 characters and values larger than 8
                    // KB.
                    if (value == null) map.Remove(key); else map[key] = value;
                }
                save();
            }
        }

        public void Add(string key, object value)
        {
            lock (map) { map.Add(key, value); }
            save();
        }

        public bool Remove(string key)
        {
            bool removed;
            lock (map) { removed = map.Remove(key); }
            save();
            return removed;
        }

        public void Clear()
        {
            lock (map) { map.Clear(); }
            save();
        }

        public bool ContainsKey(string key) { lock (map) { return map.ContainsKey(key); } }
        public bool TryGetValue(string key, out object value) { lock (map) { return map.TryGetValue(key, out value); } }
        public ICollection<string> Keys { get { lock (map) { return new List<string>(map.Keys); } } }
        public ICollection<object> Values { get { lock (map) { return new List<object>(map.Values); } } }
        public int Count { get { lock (map) { return map.Count; } } }
        public bool IsReadOnly { get { return false; } }
        public void Add(KeyValuePair<string, object> item) { Add(item.Key, item.Value); }
        public bool Contains(KeyValuePair<string, object> item) { return ContainsKey(item.Key) && Equals(this[item.Key], item.Value); }
        public void CopyTo(KeyValuePair<string, object>[] array, int index) { lock (map) { ((ICollection<KeyValuePair<string, object>>)map).CopyTo(array, index); } }
        public bool Remove(KeyValuePair<string, object> item) { return Contains(item) && Remove(item.Key); }
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() { lock (map) { return new List<KeyValuePair<string, object>>(map).GetEnumerator(); } }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class StorageFolder
    {
        private readonly string path;

        internal StorageFolder(string path)
        {
            this.path = path;
        }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            string file = Path.Combine(path, name);
            if (!File.Exists(file))
            {
                return new AsyncOperation<StorageFile>(Task.FromException<StorageFile>(new FileNotFoundException(file)));
            }
            return new AsyncOperation<StorageFile>(Task.FromResult(new StorageFile(file)));
        }
    }

    public sealed class StorageFile
    {
        internal readonly string path;

        internal StorageFile(string path)
        {
            this.path = path;
        }
    }

    public static class FileIO
    {
        public static IAsyncOperation<IList<string>> ReadLinesAsync(StorageFile file, Streams.UnicodeEncoding encoding)
        {
            return new AsyncOperation<IList<string>>(Task.FromResult<IList<string>>(File.ReadAllLines(file.path, global::System.Text.Encoding.UTF8)));
        }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// Only Utf8 exists here, and ReadLinesAsync ignores its encoding argument, whereas the Windows
    /// Runtime enum also has Utf16LE and Utf16BE.
    /// </summary>
    public enum UnicodeEncoding
    {
        Utf8
    }

    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>A buffer over a byte array.</summary>
    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] data;

        internal Buffer(byte[] data)
        {
            this.data = data;
        }

        public uint Length { get { return (uint)data.Length; } }
    }

    public sealed class DataReader
    {
        private readonly byte[] data;
        private int position;

        private DataReader(byte[] data)
        {
            this.data = data;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((Buffer)buffer).data);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}

namespace Windows.ApplicationModel
{
    using Windows.Storage;

    public sealed class Package
    {
        private static readonly Package current = new Package();

        public static Package Current { get { return current; } }

        public StorageFolder InstalledLocation { get { return new StorageFolder(AppContext.BaseDirectory); } }

        public PackageId Id { get; } = new PackageId();
    }

    public sealed class PackageId
    {
        /// <summary>The name of the running program.</summary>
        public string FamilyName
        {
            // In the Windows Runtime, a family name has the form Name_PublisherId. Here it is the
            // entry assembly's name, or "app" when there is none.
            get { return global::System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "app"; }
        }
    }
}
