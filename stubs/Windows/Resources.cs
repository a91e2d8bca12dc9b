// Stand-in for the Windows Runtime (Windows.ApplicationModel.Resources(.Core)): reads the .resw files that
// an app's output holds under Strings/<language>/<name>.resw. A resource name "<assembly>/<name>" names the
// file <name>.resw.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace Windows.ApplicationModel.Resources.Core
{
    using Windows.System.UserProfile;

    public sealed class ResourceContext
    {
        public IReadOnlyList<string> Languages { get; set; } = GlobalizationPreferences.Languages;
    }

    public sealed class ResourceCandidate
    {
        internal ResourceCandidate(string value)
        {
            ValueAsString = value;
        }

        public string ValueAsString { get; }
    }

    public sealed class ResourceManager
    {
        public static ResourceManager Current { get; } = new ResourceManager();

        public ResourceMap MainResourceMap { get; } = new ResourceMap("");
    }

    public sealed class ResourceMap
    {
        private readonly string name;

        internal ResourceMap(string name)
        {
            this.name = name;
        }

        public ResourceMap GetSubtree(string reference)
        {
            return new ResourceMap(reference);
        }

        /// <summary>Throws when no file of the context's first language holds the key.</summary>
        public ResourceCandidate GetValue(string resource, ResourceContext context)
        {
            // Only the context's first language is tried here, whereas the Windows Runtime picks
            // the best candidate across the context's languages and falls back to the app's
            // default language.
            Dictionary<string, string> strings = Resw.load(name, context.Languages[0]);
            if (strings == null || !strings.ContainsKey(resource))
            {
                throw new KeyNotFoundException("No resource " + resource + " in " + name + " for " + context.Languages[0]);
            }
            return new ResourceCandidate(strings[resource]);
        }
    }

    internal static class Resw
    {
        internal static Dictionary<string, string> load(string name, string language)
        {
            string file = Path.Combine(AppContext.BaseDirectory, "Strings", language, name.Substring(name.LastIndexOf('/') + 1) + ".resw");
            if (!File.Exists(file))
            {
                return null;
            }
            var strings = new Dictionary<string, string>();
            foreach (XElement data in XDocument.Load(file).Root.Elements("data"))
            {
                strings[(string)data.Attribute("name")] = (string)data.Element("value");
            }
            return strings;
        }
    }
}

namespace Windows.ApplicationModel.Resources
{
    using Windows.ApplicationModel.Resources.Core;
    using Windows.System.UserProfile;

    public sealed class ResourceLoader
    {
        private readonly Dictionary<string, string> strings;

        /// <summary>Reads the file of the user's language, of its two-letter code, or of English.</summary>
        public ResourceLoader(string name)
        {
            string language = GlobalizationPreferences.Languages[0];
            strings = Resw.load(name, language) ?? Resw.load(name, language.Split('-')[0]) ?? Resw.load(name, "en")
                ?? throw new FileNotFoundException("No resources named " + name);
        }

        /// <summary>An unknown key gives an empty string.</summary>
        public string GetString(string resource)
        {
            return strings.TryGetValue(resource, out string value) ? value : "";
        }
    }
}
