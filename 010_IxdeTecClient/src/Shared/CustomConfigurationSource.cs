using Microsoft.Extensions.Configuration;

namespace IxdeTec.Client.Shared.Configuration;

/// <summary>
/// In-memory configuration whose values can be changed while the program runs; a change fires the
/// configuration reload token, so readers that watch it (Kestrel endpoints) pick it up.
/// </summary>
public class CustomConfigurationSource : IConfigurationSource
{
    private readonly Dictionary<string, string> _initialData;

    public CustomConfigurationSource(Dictionary<string, string> initialData)
    {
        _initialData = initialData;
    }

    public IConfigurationProvider Build(IConfigurationBuilder builder) => new CustomConfigurationProvider(_initialData);
}

public class CustomConfigurationProvider : ConfigurationProvider
{
    public CustomConfigurationProvider(Dictionary<string, string> initialData)
    {
        foreach (var (key, value) in initialData)
            Data[key] = value;
    }

    /// <summary>Sets one value and tells the configuration's watchers.</summary>
    public void Update(string key, string value)
    {
        Set(key, value);
        OnReload();
    }
}
