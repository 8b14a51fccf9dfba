/*
 * Stand-in for the BepInEx plug-in loader, not the loader itself: the plug-in base class, its attribute and a
 * plain config file that the player can edit, read at Bind and given the default where the key is missing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
    }

    public class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin() => Config = new ConfigFile(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config",
            GetType().GetCustomAttribute<BepInPlugin>().GUID + ".cfg"));

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>(T value)
    {
        public T Value { get; set; } = value;
    }

    public sealed class ConfigFile(string path)
    {
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string current = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : [])
            {
                string text = line.Trim();
                if (text.StartsWith('[')) current = text.Trim('[', ']');
                else if (current == section && !text.StartsWith('#') && text.Split('=', 2) is [var name, var value] && name.Trim() == key)
                {
                    return new ConfigEntry<T>((T)Convert.ChangeType(value.Trim(), typeof(T), CultureInfo.InvariantCulture));
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.AppendAllText(path, $"[{section}]\n## {description}\n{key} = {defaultValue}\n\n");
            return new ConfigEntry<T>(defaultValue);
        }
    }
}
