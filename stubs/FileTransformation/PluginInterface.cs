// Stand-in for the File Transformation plugin, which can't be had here. It keeps the registrations
// that plugins make, and the stand-in Jellyfin host passes each web file it serves through Transform.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Jellyfin.Plugin.FileTransformation;

public static class PluginInterface
{
    private static readonly ConcurrentDictionary<string, JObject> Registrations = new();

    /// <summary>
    /// Keeps a registration (id, fileNamePattern, callbackAssembly, callbackClass, callbackMethod);
    /// one with the same id replaces it.
    /// </summary>
    public static void RegisterTransformation(JObject payload)
    {
        Registrations[payload["id"]!.ToString()] = payload;
    }

    /// <summary>
    /// Runs a file's contents through the callback of each registration whose pattern matches its name.
    /// </summary>
    public static string Transform(string fileName, string contents)
    {
        foreach (var registration in Registrations.Values.Where(item => Regex.IsMatch(fileName, item.Value<string>("fileNamePattern")!)))
        {
            var callback = AppDomain.CurrentDomain.GetAssemblies()
                .First(assembly => assembly.FullName == registration.Value<string>("callbackAssembly"))
                .GetType(registration.Value<string>("callbackClass")!, true)!
                .GetMethod(registration.Value<string>("callbackMethod")!, BindingFlags.Public | BindingFlags.Static)!;
            contents = (string)callback.Invoke(null, [new JObject { ["contents"] = contents }])!;
        }

        return contents;
    }
}
