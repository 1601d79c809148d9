// Stand-in for Unity's UnityEngine (not the real engine): clock, log, colours and the stand-in-only frame loop.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        internal static long frames;
        /// <summary>
        /// The clock is the frame count times 0.05 seconds, so time and unscaledTime are always
        /// equal and only move when Loop.Frame runs. In Unity they follow real frame durations, and
        /// time also follows Time.timeScale.
        /// </summary>
        internal static double now => frames * (double)Loop.FrameTime;

        public static float time => (float)now;
        public static float unscaledTime => (float)now;
        public static int frameCount => (int)frames;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        static readonly Dictionary<LogType, StackTraceLogType> traces = new Dictionary<LogType, StackTraceLogType>();

        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => traces[logType] = stackTraceType;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => traces.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;

        internal static void Emit(string condition, string trace, LogType type)
        {
            if (GetStackTraceLogType(type) == StackTraceLogType.None) trace = "";
            logMessageReceived?.Invoke(condition, trace, type);
        }
    }

    public static class Debug
    {
        static void Emit(object message, LogType type) => Application.Emit(message?.ToString() ?? "Null", new System.Diagnostics.StackTrace(2).ToString(), type);
        public static void Log(object message) => Emit(message, LogType.Log);
        public static void LogWarning(object message) => Emit(message, LogType.Warning);
        public static void LogError(object message) => Emit(message, LogType.Error);
        public static void LogException(Exception exception) => Application.Emit($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new Color(1, 1, 1);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);

        public static bool operator ==(Color x, Color y) => Math.Abs(x.r - y.r) + Math.Abs(x.g - y.g) + Math.Abs(x.b - y.b) + Math.Abs(x.a - y.a) < 1e-5f;
        public static bool operator !=(Color x, Color y) => !(x == y);
        public override bool Equals(object o) => o is Color c && c == this;
        public override int GetHashCode() => (r, g, b, a).GetHashCode();
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public static class ColorUtility
    {
        static int Byte(float f) => Mathf.Clamp(Mathf.RoundToInt(f * 255), 0, 255);
        public static string ToHtmlStringRGB(Color color) => $"{Byte(color.r):X2}{Byte(color.g):X2}{Byte(color.b):X2}";
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    // Stand-in only (no such class in the real engine): the host's frame loop, on a fixed clock.
    public static class Loop
    {
        public const float FrameTime = 0.05f;
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        static List<Behaviour> Live() => GameObject.all.ToList().Where(g => g.activeInHierarchy)
            .SelectMany(g => g.components.OfType<Behaviour>().ToList()).ToList();

        /// <summary>
        /// A frame here sends only Start, Update and one Repaint pass of OnGUI. Unity also sends
        /// FixedUpdate, LateUpdate and other per-frame messages.
        /// </summary>
        public static void Frame()
        {
            Time.frames++;
            foreach (var b in Live())
                if (b.live && !b.startRan) { b.startRan = true; Messages.Send(b, "Start"); }
            foreach (var b in Live())
                if (b.live && b.startRan) Messages.Send(b, "Update");
            foreach (var c in coroutines.ToList())
                if (c.Ready) c.Step();
            coroutines.RemoveAll(c => c.done);
            GuiPass(EventType.Repaint);
        }

        // One OnGUI pass over the live behaviours with the given event; each frame runs the Repaint one.
        public static void GuiPass(EventType type)
        {
            GUI.Drawn.Clear();
            Event.current = new Event { type = type };
            foreach (var b in Live())
                if (b.live) Messages.Send(b, "OnGUI");
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / FrameTime - 1e-4));

        public static void ClearScene()
        {
            foreach (var g in GameObject.all.ToList())
                if (!g.destroyed && g.transform.parentT is null && !g.kept) Object.Destroy(g);
        }
    }
}
