using Newtonsoft.Json.Linq;

namespace Agent.Modules.Configs;

/// <summary>
/// One item kept in the JSON file root/fileName, as the value of its property <c>key</c>.
/// </summary>
public class ConfigComponent<T>
{
    private readonly string _path;
    private readonly string _key;
    private T _item;

    public ConfigComponent(string root, string fileName, string key)
    {
        _path = Path.Combine(root, fileName);
        _key = key;
    }

    /// <summary>
    /// Loads the item from the file; a missing file or key gets the default, written to the file.
    /// </summary>
    public void Init(T defaultItem)
    {
        JToken saved = File.Exists(_path) ? JObject.Parse(File.ReadAllText(_path))[_key] : null;
        if (saved == null)
            Update(defaultItem);
        else
            _item = saved.ToObject<T>();
    }

    public T Item() => _item;

    public void Update(T item)
    {
        _item = item;
        File.WriteAllText(_path, new JObject { [_key] = JToken.FromObject(item) }.ToString());
    }
}
