// Stand-in for the BepInEx mod loader's log: lines go to the console. Not the loader.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging;

public class ManualLogSource(string sourceName)
{
  // Every line logged, for the host to read back.
  public static readonly List<string> Lines = [];

  public void LogInfo(object data) => Log("Info", data);
  public void LogWarning(object data) => Log("Warning", data);
  public void LogError(object data) => Log("Error", data);

  private void Log(string level, object data)
  {
    var line = $"[{level,-7}:{sourceName}] {data}";
    Lines.Add(line);
    Console.WriteLine(line);
  }
}
