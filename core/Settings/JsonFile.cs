using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Quaverex.Core.Settings;

/// <summary>
/// The one JSON shape every cache, setting and feed shares (camelCase, nulls left out), and
/// whole-file writes that never leave a half-written file behind.
/// </summary>
internal static class JsonFile
{
    internal static readonly JsonSerializerSettings Options = new()
    {
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
        NullValueHandling = NullValueHandling.Ignore,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
    };

    /// <summary>The same shape, for reading parsed server answers.</summary>
    internal static readonly JsonSerializer Serializer = JsonSerializer.Create(Options);

    /// <summary>The file's content, or default when it is missing or unreadable.</summary>
    internal static T? Read<T>(string path)
    {
        try
        {
            return File.Exists(path)
                ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path), Options)
                : default;
        }
        catch (Exception) { return default; }
    }

    /// <summary>Writes to a temporary file, then replaces; false when it could not be saved.</summary>
    internal static bool Write(string path, object value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temp = path + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(value, Formatting.Indented, Options));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>A short stable name for a key or a cache file.</summary>
    internal static string Hash(string text)
    {
        using var sha = SHA1.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
        var sb = new StringBuilder();
        for (int i = 0; i < 6; i++) sb.Append(bytes[i].ToString("x2"));
        return sb.ToString();
    }
}
