// Stand-in for what Android reads from the app's AndroidManifest.xml when it installs the app: the
// package name, the declared permissions and the content providers (with the @xml paths file of a
// FileProvider). Read from 002's Properties/AndroidManifest.xml, which the head copies to its output.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Stubs
{
    public class AndroidManifest
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        AndroidManifest(string path, XDocument document)
        {
            Path = System.IO.Path.GetFullPath(path);
            var root = document.Root;
            PackageName = (string)root.Attribute("package");
            Permissions = root.Elements("uses-permission")
                .Select(e => (string)e.Attribute(android + "name"))
                .Where(n => n != null)
                .ToList();
            Providers = root.Elements("application").Elements("provider")
                .Select(e => new Provider(
                    (string)e.Attribute(android + "name"),
                    ((string)e.Attribute(android + "authorities") ?? "")
                        .Replace("${applicationId}", PackageName)
                        .Split(';')
                        .ToList(),
                    e.Elements("meta-data")
                        .Where(m => (string)m.Attribute(android + "name") == "android.support.FILE_PROVIDER_PATHS")
                        .Select(m => (string)m.Attribute(android + "resource"))
                        .FirstOrDefault()))
                .ToList();
        }

        /// <summary>The manifest file this was read from.</summary>
        public string Path { get; }

        public string PackageName { get; }

        /// <summary>The names of the &lt;uses-permission&gt; entries.</summary>
        public IReadOnlyList<string> Permissions { get; }

        public IReadOnlyList<Provider> Providers { get; }

        public static AndroidManifest Load(string path)
        {
            return new AndroidManifest(path, XDocument.Load(path));
        }

        public bool Declares(string permission)
        {
            return Permissions.Contains(permission);
        }

        public Provider FindProvider(string authority)
        {
            return Providers.FirstOrDefault(p => p.Authorities.Contains(authority));
        }

        /// <summary>
        /// The file of an "@xml/NAME" resource: Resources/xml/NAME.xml beside the manifest (as the head
        /// copies it to its output); null when there is none.
        /// </summary>
        public string ResolveXmlResource(string reference)
        {
            if (reference == null || !reference.StartsWith("@xml/"))
            {
                return null;
            }
            var file = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), "Resources", "xml", reference.Substring(5) + ".xml");
            return File.Exists(file) ? file : null;
        }

        public class Provider
        {
            public Provider(string name, List<string> authorities, string pathsResource)
            {
                Name = name;
                Authorities = authorities;
                PathsResource = pathsResource;
            }

            public string Name { get; }

            public IReadOnlyList<string> Authorities { get; }

            /// <summary>The FileProvider's paths file, e.g. "@xml/file_paths".</summary>
            public string PathsResource { get; }
        }
    }
}
