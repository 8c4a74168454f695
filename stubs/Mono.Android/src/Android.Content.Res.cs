// Stand-in for Mono.Android's Android.Content.Res.Resources. Resource ids are those of the app's
// generated `Resource` class (nested Layout, Id, Drawable... classes of int constants), found by
// reflection; a layout's XML is read from the app assembly's embedded resources or from
// Resources/layout/NAME.(axml|xml) beside the app.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Graphics.Drawables;

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        public class NotFoundException : Android.Util.AndroidException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }

        private sealed class Entry
        {
            public string Type;
            public string Name;
            public Assembly Assembly;
        }

        private Dictionary<int, Entry> byId;
        private Dictionary<string, int> byName;
        private int scannedAssemblies = -1;

        private void Scan()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies.Length == scannedAssemblies)
            {
                return;
            }
            scannedAssemblies = assemblies.Length;
            byId = new Dictionary<int, Entry>();
            byName = new Dictionary<string, int>();
            foreach (var assembly in assemblies)
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }
                foreach (var resource in types.Where(t => t.Name == "Resource" && !t.IsNested))
                {
                    foreach (var kind in resource.GetNestedTypes())
                    {
                        string type = kind.Name.ToLowerInvariant();
                        foreach (var field in kind.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)))
                        {
                            int id = (int)field.GetValue(null);
                            byId[id] = new Entry { Type = type, Name = field.Name, Assembly = assembly };
                            byName[type + "/" + field.Name] = id;
                        }
                    }
                }
            }
        }

        public int GetIdentifier(string name, string defType, string defPackage)
        {
            Scan();
            int id;
            // defPackage is ignored, and name must be a bare entry name. Android also accepts a
            // fully qualified name of the form package:type/entry, and then defType and defPackage
            // become optional.
            return byName.TryGetValue(defType + "/" + name, out id) ? id : 0;
        }

        public string GetResourceEntryName(int resid)
        {
            return Find(resid).Name;
        }

        public string GetResourceTypeName(int resid)
        {
            return Find(resid).Type;
        }

        private Entry Find(int resid)
        {
            Scan();
            Entry entry;
            if (!byId.TryGetValue(resid, out entry))
            {
                throw new NotFoundException("Resource ID #0x" + resid.ToString("x"));
            }
            return entry;
        }

        public Drawable GetDrawable(int id)
        {
            var entry = Find(id);
            // Any known id, of any resource type, gives a bare Drawable with a fixed width of 48.
            // Android loads the resource's own image, and the drawable's size comes from that
            // image.
            return new Drawable { ResourceId = id, ResourceName = entry.Name, IntrinsicWidth = 48 };
        }

        /// <summary>The XML text of a layout resource.</summary>
        public string GetLayoutXml(int id)
        {
            var entry = Find(id);
            foreach (var name in entry.Assembly.GetManifestResourceNames())
            {
                string lower = name.ToLowerInvariant();
                string wanted = ("layout." + entry.Name).ToLowerInvariant();
                if (lower.EndsWith(wanted + ".axml") || lower.EndsWith(wanted + ".xml"))
                {
                    using (var reader = new StreamReader(entry.Assembly.GetManifestResourceStream(name)))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            foreach (var dir in new[] { Path.GetDirectoryName(entry.Assembly.Location), AppContext.BaseDirectory })
            {
                foreach (var ext in new[] { ".axml", ".xml" })
                {
                    string path = Path.Combine(dir ?? "", "Resources", "layout", entry.Name + ext);
                    if (File.Exists(path))
                    {
                        return File.ReadAllText(path);
                    }
                }
            }
            throw new NotFoundException("Layout resource " + entry.Name + " has no XML");
        }
    }
}
