// Stand-in for the Windows Phone 8.1 SDK: Windows.ApplicationModel.Resources' string resources,
// read from the app's Strings/<language>/Resources.resw, and the app's languages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Windows.Globalization;

namespace Windows.Globalization
{
    public static class ApplicationLanguages
    {
        public static IReadOnlyList<string> Languages { get; } = new[] { "en-US" };
    }
}

namespace Windows.ApplicationModel.Resources
{
    public sealed class ResourceLoader
    {
        private readonly Dictionary<string, string> strings;

        /// <summary>Reads the first app language's Resources.resw, else the en-US one.</summary>
        public ResourceLoader()
        {
            var file = Resw(ApplicationLanguages.Languages[0]);
            var document = XDocument.Load(File.Exists(file) ? file : Resw("en-US"));
            strings = document.Root.Elements("data").ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Element("value"));
        }

        /// <summary>The named string, or an empty one when there is none.</summary>
        public string GetString(string resource)
        {
            string value;
            return strings.TryGetValue(resource, out value) ? value : "";
        }

        private static string Resw(string language)
        {
            return Path.Combine(AppContext.BaseDirectory, "Strings", language, "Resources.resw");
        }
    }
}
