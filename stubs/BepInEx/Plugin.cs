// Stand-in for the BepInEx mod loader's plugin base: only what WorldPortal calls. Not the loader.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin(string guid, string name, string version) : Attribute
{
  public string GUID { get; } = guid;
  public string Name { get; } = name;
  public string Version { get; } = version;
}

public abstract class BaseUnityPlugin : MonoBehaviour
{
  protected BaseUnityPlugin()
  {
    var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))!;
    Logger = new ManualLogSource(info.Name);
    // The loader's settings file for this plugin, under the working folder.
    Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
  }

  public ConfigFile Config { get; }
  protected ManualLogSource Logger { get; }
}
