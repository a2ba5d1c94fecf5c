/*
 * Stand-in for BepInEx, the game's plug-in loader, which no registry here serves: a plug-in base
 * with its logger and its config file, BepInEx/config/<GUID>.cfg under the working directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
	[AttributeUsage(AttributeTargets.Class)]
	public class BepInPlugin : Attribute
	{
		public readonly string GUID;
		public readonly string Name;
		public readonly string Version;

		public BepInPlugin(string guid, string name, string version)
		{
			GUID = guid;
			Name = name;
			Version = version;
		}
	}

	public class BaseUnityPlugin : MonoBehaviour
	{
		protected ManualLogSource Logger { get; }
		protected ConfigFile Config { get; }

		protected BaseUnityPlugin()
		{
			BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
			Logger = new ManualLogSource(info.Name);
			Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
		}
	}
}

namespace BepInEx.Logging
{
	public class ManualLogSource
	{
		private readonly string source;

		public ManualLogSource(string source) => this.source = source;

		public void LogInfo(object data) => Console.WriteLine($"[Info   :{source}] {data}");
		public void LogWarning(object data) => Console.WriteLine($"[Warning:{source}] {data}");
		public void LogError(object data) => Console.WriteLine($"[Error  :{source}] {data}");
	}
}

namespace BepInEx.Configuration
{
	// Reads `Key = value` lines; sections and # comments are skipped
	public class ConfigFile
	{
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public ConfigFile(string path)
		{
			if (!File.Exists(path))
				return;
			foreach (string line in File.ReadAllLines(path))
			{
				int equals = line.IndexOf('=');
				if (equals > 0 && !line.TrimStart().StartsWith("#"))
					values[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
			}
		}

		/// <summary>
		/// Keys are matched without their section, and Bind never writes the file. BepInEx, unlike
		/// this stub, keys entries by section and key and saves new entries with their defaults.
		/// </summary>
		public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
		{
			T value = values.TryGetValue(key, out string text) ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
			return new ConfigEntry<T> { Value = value };
		}
	}

	public class ConfigEntry<T>
	{
		public T Value { get; set; }
	}
}
