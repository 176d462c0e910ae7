// Stand-in for MelonLoader: the mod base class, the registration attributes, the loggers, the user
// data folder, and the loader that finds a mod by its MelonInfo attribute as MelonLoader does.
using System;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; private set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateUpdate() { }

        /// <summary>Loads the mod assembly at path and makes the mod its MelonInfo names.</summary>
        public static MelonMod Load(string path)
        {
            // Unlike MelonLoader, this only creates the mod and sets its logger: it does not call
            // OnInitializeMelon, which MelonLoader calls once it registers the mod.
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(path + " has no MelonInfo attribute.");
            if (!typeof(MelonMod).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException(info.SystemType + " is not a MelonMod.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonLogger.DefaultName = info.Name;
            return mod;
        }
    }

    public static class MelonLogger
    {
        /// <summary>The name the static methods log under: the loaded mod's.</summary>
        public static string DefaultName { get; set; } = "MelonLoader";

        public static void Msg(string message) => Write(DefaultName, "", message);
        public static void Warning(string message) => Write(DefaultName, "[Warning] ", message);
        public static void Error(string message) => Write(DefaultName, "[Error] ", message);

        static void Write(string name, string level, string message)
        {
            // Writes to the console only, unlike MelonLoader, which also stamps each line with the
            // time and copies it to its log file.
            lock (Console.Out) Console.WriteLine($"[{name}] {level}{message}");
        }

        public sealed class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string message) => Write(_name, "", message);
            public void Warning(string message) => Write(_name, "[Warning] ", message);
            public void Error(string message) => Write(_name, "[Error] ", message);
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>
    /// The folder is settable here and defaults to the working directory, whereas in MelonLoader it
    /// is read-only and lies under the game's folder.
    /// </summary>
    public static class MelonEnvironment
    {
        /// <summary>Set by the host before the mod loads.</summary>
        public static string UserDataDirectory { get; set; } = Path.Combine(Environment.CurrentDirectory, "UserData");
    }
}
