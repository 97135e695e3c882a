// Replaces the maker's Sofa.Core library: settings stores, JSON and the application's data folder.
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Sofa.Core.Util;

namespace Sofa.Core.Util
{
    public static class AppPaths
    {
        /// <summary>%APPDATA%\VeltaVio: settings, logs, licence and reports of the maker's programs.</summary>
        public static string RoamingData =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VeltaVio");
    }

    /// <summary>JSON with JavaScriptSerializer (honours [ScriptIgnore]).</summary>
    public static class Json
    {
        private static JavaScriptSerializer New() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        public static string Serialize(object value) => New().Serialize(value);
        public static T Deserialize<T>(string json) => New().Deserialize<T>(json);
    }
}

namespace Sofa.Core.Settings
{
    /// <summary>Reads and writes a named text (null when there is none).</summary>
    public interface ISettingsBackend
    {
        string Read(string name);
        void Write(string name, string text);
    }

    /// <summary>Keeps each named text as folder\name.json.</summary>
    public sealed class FolderSettingsBackend : ISettingsBackend
    {
        private readonly string _folder;
        public FolderSettingsBackend(string folder) { _folder = folder; }

        private string PathOf(string name) => Path.Combine(_folder, name + ".json");

        public string Read(string name) => File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name), Encoding.UTF8) : null;

        public void Write(string name, string text)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(PathOf(name), text ?? "", new UTF8Encoding(false));
        }
    }

    public static class SettingsStore
    {
        /// <summary>The stored object, or a new T when nothing (or only blanks) is stored.</summary>
        public static T Load<T>(ISettingsBackend backend, string name) where T : new() => Parse<T>(backend.Read(name));

        public static void Save(ISettingsBackend backend, string name, object value) => backend.Write(name, Json.Serialize(value));

        public static void Export(object value, string path) => File.WriteAllText(path, Json.Serialize(value), new UTF8Encoding(false));

        public static T Import<T>(string path) where T : new() => Parse<T>(File.ReadAllText(path, Encoding.UTF8));

        private static T Parse<T>(string text) where T : new() =>
            string.IsNullOrWhiteSpace(text) ? new T() : Json.Deserialize<T>(text);
    }
}
