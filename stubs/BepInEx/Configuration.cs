// Stand-in for the BepInEx mod loader's settings: a file of [Section] and Key = Value lines, read
// when it exists. Not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace BepInEx.Configuration;

public class ConfigFile
{
  private readonly Dictionary<(string, string), string> values = [];
  private readonly Dictionary<(string, string), object> entries = [];

  public ConfigFile(string path)
  {
    if (!File.Exists(path))
    {
      // A missing file stays missing here and no defaults are written, unlike BepInEx, which
      // creates the file and saves bound entries to it.
      return;
    }

    var section = "";
    foreach (var raw in File.ReadAllLines(path))
    {
      var line = raw.Trim();
      var eq = line.IndexOf('=');
      if (line.StartsWith('[') && line.EndsWith(']'))
      {
        section = line[1..^1].Trim();
      }
      else if (!line.StartsWith('#') && eq > 0)
      {
        values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
      }
    }
  }

  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
    Bind(section, key, defaultValue, new ConfigDescription(description));

  // Binding a section and key again returns the same entry.
  public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
  {
    if (entries.TryGetValue((section, key), out var known))
    {
      return (ConfigEntry<T>)known;
    }

    var entry = new ConfigEntry<T>(new ConfigDefinition(section, key), defaultValue, description);
    if (values.TryGetValue((section, key), out var text))
    {
      entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    entries[(section, key)] = entry;
    return entry;
  }
}

public class ConfigDefinition(string section, string key)
{
  public string Section { get; } = section;
  public string Key { get; } = key;
}

public class ConfigDescription(string description, AcceptableValueBase? acceptableValues = null)
{
  public string Description { get; } = description;
  public AcceptableValueBase? AcceptableValues { get; } = acceptableValues;
}

public class ConfigEntry<T>(ConfigDefinition definition, T defaultValue, ConfigDescription description)
{
  private T value = defaultValue;

  public ConfigDefinition Definition { get; } = definition;

  // Kept inside the description's acceptable values, when it has them.
  public T Value
  {
    get => value;
    // Setting Value raises no SettingChanged event and saves nothing, unlike BepInEx.
    set => this.value = description.AcceptableValues is { } range ? (T)range.Clamp(value!) : value;
  }
}

public abstract class AcceptableValueBase
{
  public abstract object Clamp(object value);
}

public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
{
  public override object Clamp(object value) =>
    value is not T v ? value : v.CompareTo(minValue) < 0 ? minValue : v.CompareTo(maxValue) > 0 ? maxValue : v;
}
