// Stand-in for the BepInEx loader: plug-in base class, plug-in attributes and log sources, plain.
using System;
using UnityEngine;

namespace BepInEx
{
    public partial class BaseUnityPlugin : MonoBehaviour
    {
        Logging.ManualLogSource _logger;
        protected Logging.ManualLogSource Logger
        {
            // This stub creates the source lazily and registers it nowhere; BepInEx creates the
            // plug-in's Logger in the constructor through Logger.CreateLogSource, which registers
            // it with the log system.
            get { return _logger ?? (_logger = new Logging.ManualLogSource(Info?.Name ?? GetType().Name)); }
        }
        BepInPlugin Info { get { return (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin)); } }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public partial class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data)
        {
            string tag = level == LogLevel.Warning ? "Warning" : level == LogLevel.Error ? "Error" : level == LogLevel.Fatal ? "Fatal"
                : level == LogLevel.Debug ? "Debug" : level == LogLevel.Message ? "Message" : "Info";
            // This stub writes straight to standard output, whereas BepInEx raises a log event
            // that its registered listeners, such as the console and the log file, handle.
            Console.Out.WriteLine("[" + tag.PadRight(7) + ": " + SourceName + "] " + data);
        }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
        public void LogDebug(object data) { Log(LogLevel.Debug, data); }
        public void LogMessage(object data) { Log(LogLevel.Message, data); }
        public void LogFatal(object data) { Log(LogLevel.Fatal, data); }
    }
}
