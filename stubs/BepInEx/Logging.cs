// Stand-in for BepInEx (not the real mod loader): log sources writing "[Level:Source] message" lines.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Stand-in only: every line written, for the example and tests to read (and Clear).
        public static readonly List<string> Lines = new List<string>();

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            string line = "[" + level + ":" + SourceName + "] " + data;
            Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    // Carries the engine's log messages into the BepInEx log as source "Unity Log".
    public class UnityLogSource
    {
        private readonly ManualLogSource _source = new ManualLogSource("Unity Log");

        public UnityLogSource() => Application.logMessageReceived += OnUnityLogMessageReceived;

        private void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
        {
            if (type == LogType.Log) _source.LogInfo(message);
            else if (type == LogType.Warning) _source.LogWarning(message);
            else _source.LogError(message);
        }
    }
}
