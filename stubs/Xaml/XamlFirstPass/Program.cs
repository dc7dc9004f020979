// Stand-in for the WinUI XAML compiler's first pass; see ../XamlFirstPass.targets.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

// Usage: XamlFirstPass <argsfile>; the file's lines: project directory, output directory, then
// "page:<path>", "ref:<path>" and "compile:<path>" lines. Writes one .g.cs into the output directory
// for each page whose code-behind (page.xaml.cs) is compiled.
public static class XamlFirstPassGenerator
{
    private const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
    private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";

    private static readonly string[] DefaultNamespaces =
    {
        "Microsoft.UI.Xaml.Controls", "Microsoft.UI.Xaml.Controls.Primitives", "Microsoft.UI.Xaml.Shapes",
        "Microsoft.UI.Xaml.Documents", "Microsoft.UI.Xaml.Media", "Microsoft.UI.Xaml.Media.Animation",
        "Microsoft.UI.Xaml.Media.Imaging", "Microsoft.UI.Xaml.Input", "Microsoft.UI.Xaml",
    };

    private static readonly HashSet<string> TemplateElements = new HashSet<string>
    {
        "DataTemplate", "ControlTemplate", "ItemsPanelTemplate", "Style",
    };

    private static readonly Regex PlainPath = new Regex(@"^[A-Za-z_]\w*(\.[A-Za-z_]\w*)*$");
    private static readonly Regex Identifier = new Regex(@"^[A-Za-z_]\w*$");

    private static string ProjectDirectory;
    private static readonly Dictionary<string, string> typeNamespaces = new Dictionary<string, string>();
    private static readonly HashSet<string> eventNames = new HashSet<string>();

    public static int Main(string[] args)
    {
        string[] lines = File.ReadAllLines(args[0]);
        ProjectDirectory = Path.GetFullPath(lines[0]).TrimEnd('/', '\\');
        string outputDirectory = Path.GetFullPath(lines[1]);
        ReadReferences(lines.Where(l => l.StartsWith("ref:")).Select(l => l.Substring(4)));
        Directory.CreateDirectory(outputDirectory);
        var compiled = new HashSet<string>(lines.Where(l => l.StartsWith("compile:")).Select(l => Path.GetFullPath(l.Substring(8))));
        var written = new HashSet<string>();
        int errors = 0;
        foreach (string page in lines.Where(l => l.StartsWith("page:")).Select(l => Path.GetFullPath(l.Substring(5))))
        {
            if (!compiled.Contains(page + ".cs"))
            {
                continue;
            }
            string code;
            try
            {
                code = Generate(page);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("{0}: error XAML0001: {1}", page, ex.Message);
                errors++;
                continue;
            }
            if (code == null)
            {
                continue;
            }
            string relative = page.Substring(ProjectDirectory.Length + 1);
            string outFile = Path.Combine(outputDirectory, relative.Replace('/', '_').Replace('\\', '_') + ".g.cs");
            if (!File.Exists(outFile) || File.ReadAllText(outFile) != code)
            {
                File.WriteAllText(outFile, code);
            }
            written.Add(outFile);
        }
        foreach (string stale in Directory.GetFiles(outputDirectory, "*.g.cs").Where(f => !written.Contains(f)))
        {
            File.Delete(stale);
        }
        return errors == 0 ? 0 : 1;
    }

    private static void ReadReferences(IEnumerable<string> references)
    {
        foreach (string file in references)
        {
            if (!Path.GetFileName(file).StartsWith("Microsoft.WinUI", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            using (var stream = File.OpenRead(file))
            using (var pe = new PEReader(stream))
            {
                MetadataReader md = pe.GetMetadataReader();
                foreach (TypeDefinitionHandle handle in md.TypeDefinitions)
                {
                    TypeDefinition type = md.GetTypeDefinition(handle);
                    if ((type.Attributes & System.Reflection.TypeAttributes.Public) == 0)
                    {
                        continue;
                    }
                    string ns = md.GetString(type.Namespace);
                    string name = md.GetString(type.Name);
                    int rank = Array.IndexOf(DefaultNamespaces, ns);
                    if (rank >= 0)
                    {
                        string known;
                        if (!typeNamespaces.TryGetValue(name, out known) || Array.IndexOf(DefaultNamespaces, known) > rank)
                        {
                            typeNamespaces[name] = ns;
                        }
                    }
                    foreach (EventDefinitionHandle eventHandle in type.GetEvents())
                    {
                        eventNames.Add(md.GetString(md.GetEventDefinition(eventHandle).Name));
                    }
                }
            }
        }
    }

    private static string ResolveType(XName name, XElement context)
    {
        string ns = name.NamespaceName;
        if (ns == PresentationNs || ns.Length == 0)
        {
            string found;
            return "global::" + (typeNamespaces.TryGetValue(name.LocalName, out found) ? found : "Microsoft.UI.Xaml.Controls") + "." + name.LocalName;
        }
        if (ns.StartsWith("using:", StringComparison.Ordinal))
        {
            return "global::" + ns.Substring(6) + "." + name.LocalName;
        }
        return null;
    }

    private static string ResolvePrefixedType(string qualified, XElement context)
    {
        int colon = qualified.IndexOf(':');
        XNamespace ns = colon < 0 ? context.GetDefaultNamespace() : context.GetNamespaceOfPrefix(qualified.Substring(0, colon));
        if (ns == null)
        {
            return null;
        }
        return ResolveType(ns + qualified.Substring(colon + 1), context);
    }

    private static string Generate(string path)
    {
        XDocument doc = XDocument.Load(path, LoadOptions.SetLineInfo);
        XElement root = doc.Root;
        string fullClass = (string)root.Attribute(XName.Get("Class", XamlNs));
        if (fullClass == null)
        {
            return null;
        }
        int dot = fullClass.LastIndexOf('.');
        string ns = dot < 0 ? null : fullClass.Substring(0, dot);
        string className = fullClass.Substring(dot + 1);
        string baseType = ResolveType(root.Name, root);
        bool isApp = root.Name.LocalName == "Application";
        bool isWindow = root.Name.LocalName == "Window";
        string relative = path.Substring(ProjectDirectory.Length + 1).Replace('\\', '/');

        var fields = new List<string>();
        var finds = new List<string>();
        var hookups = new List<string>();
        var checks = new List<string>();
        bool usesBind = false;
        int checkIndex = 0;

        foreach (XElement element in root.DescendantsAndSelf())
        {
            if (element.Name.LocalName.Contains(".") || element.Name.NamespaceName == XamlNs)
            {
                continue;
            }
            string type = element == root ? null : ResolveType(element.Name, element);
            if (element != root && type == null)
            {
                continue;
            }
            XElement template = element.Ancestors().FirstOrDefault(a => TemplateElements.Contains(a.Name.LocalName));
            bool inTemplate = template != null;
            string name = (string)element.Attribute(XName.Get("Name", XamlNs)) ?? (string)element.Attribute("Name");
            string target = element == root ? "this" : null;
            if (name != null && !inTemplate && element != root)
            {
                string modifier = (string)element.Attribute(XName.Get("FieldModifier", XamlNs)) ?? "private";
                fields.Add(string.Format("        {0} {1} {2};", modifier.ToLowerInvariant(), type, name));
                finds.Add(string.Format("            this.{0} = ({1})FindXamlName(\"{0}\");", name, type));
                target = "this." + name;
            }

            // The type an x:Bind path starts from: the class itself, or the x:DataType of the template.
            string bindSource = "this";
            if (inTemplate)
            {
                XElement dataTemplate = element.Ancestors().FirstOrDefault(a => a.Attribute(XName.Get("DataType", XamlNs)) != null);
                string dataType = dataTemplate == null ? null : ResolvePrefixedType((string)dataTemplate.Attribute(XName.Get("DataType", XamlNs)), dataTemplate);
                bindSource = dataType == null ? null : "((" + dataType + ")null!)";
            }

            foreach (XAttribute attribute in element.Attributes())
            {
                if (attribute.IsNamespaceDeclaration || attribute.Name.NamespaceName.Length != 0)
                {
                    continue;
                }
                string value = attribute.Value.Trim();
                string member = attribute.Name.LocalName;
                if (value.StartsWith("{x:Bind", StringComparison.Ordinal))
                {
                    usesBind = true;
                    string bindPath = value.Substring(7).TrimEnd('}').Split(',')[0].Trim();
                    if (bindPath.StartsWith("Path=", StringComparison.Ordinal))
                    {
                        bindPath = bindPath.Substring(5).Trim();
                    }
                    if (bindSource != null && bindPath.Length > 0 && PlainPath.IsMatch(bindPath) && !eventNames.Contains(member))
                    {
                        checks.Add(string.Format("            _ = {0}.{1};", bindSource, bindPath));
                    }
                    continue;
                }
                if (!member.Contains(".") && eventNames.Contains(member) && Identifier.IsMatch(value))
                {
                    string elementType = element == root ? "this" : type;
                    if (target != null)
                    {
                        hookups.Add(string.Format("            if ({0} != null) {0}.{1} += this.{2};", target, member, value));
                    }
                    else
                    {
                        checkIndex++;
                        checks.Add(string.Format("            {0} __e{1} = null!; __e{1}.{2} += this.{3};", elementType, checkIndex, member, value));
                    }
                }
            }
        }

        var sb = new StringBuilder();
        sb.AppendLine("// <auto-generated> Written by stubs/Xaml (stand-in for the XAML compiler's first pass) from " + relative + ". </auto-generated>");
        sb.AppendLine("#pragma warning disable");
        sb.AppendLine("#nullable enable");
        if (ns != null)
        {
            sb.AppendLine("namespace " + ns);
            sb.AppendLine("{");
        }
        sb.AppendLine("    partial class " + className + (isApp ? " : " + baseType + ", global::Microsoft.UI.Xaml.Markup.IXamlMetadataProvider" : baseType != null ? " : " + baseType : ""));
        sb.AppendLine("    {");
        foreach (string field in fields)
        {
            sb.AppendLine(field);
        }
        sb.AppendLine("        private bool _contentLoaded;");
        if (usesBind)
        {
            sb.AppendLine("        private interface I" + className + "_Bindings");
            sb.AppendLine("        {");
            sb.AppendLine("            void Initialize();");
            sb.AppendLine("            void Update();");
            sb.AppendLine("            void StopTracking();");
            sb.AppendLine("        }");
            sb.AppendLine("        private sealed class " + className + "_Bindings : I" + className + "_Bindings");
            sb.AppendLine("        {");
            sb.AppendLine("            public void Initialize() { }");
            sb.AppendLine("            public void Update() { }");
            sb.AppendLine("            public void StopTracking() { }");
            sb.AppendLine("        }");
            sb.AppendLine("        private I" + className + "_Bindings? Bindings;");
        }
        sb.AppendLine("        public void InitializeComponent()");
        sb.AppendLine("        {");
        sb.AppendLine("            if (_contentLoaded) return;");
        sb.AppendLine("            _contentLoaded = true;");
        sb.AppendLine("            global::Microsoft.UI.Xaml.Application.LoadComponent(this, new global::System.Uri(\"ms-appx:///" + relative + "\"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);");
        foreach (string find in finds)
        {
            sb.AppendLine(find);
        }
        foreach (string hookup in hookups)
        {
            sb.AppendLine(hookup);
        }
        if (usesBind)
        {
            sb.AppendLine("            this.Bindings = new " + className + "_Bindings();");
            sb.AppendLine("            this.Bindings.Initialize();");
        }
        sb.AppendLine("        }");
        if (!isApp)
        {
            sb.AppendLine("        private object? FindXamlName(string name)");
            sb.AppendLine("        {");
            sb.AppendLine(isWindow
                ? "            return (this.Content as global::Microsoft.UI.Xaml.FrameworkElement)?.FindName(name);"
                : "            return this.FindName(name);");
            sb.AppendLine("        }");
        }
        if (checks.Count > 0)
        {
            sb.AppendLine("        // Never called: the compiler checks here each event handler and x:Bind path that the XAML names.");
            sb.AppendLine("        private void CheckXamlReferences()");
            sb.AppendLine("        {");
            foreach (string check in checks)
            {
                sb.AppendLine(check);
            }
            sb.AppendLine("        }");
        }
        if (isApp)
        {
            sb.AppendLine("        private global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider? _appProvider;");
            sb.AppendLine("        private global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider AppProvider => _appProvider ??= new global::Microsoft.UI.Xaml.XamlTypeInfo.XamlControlsXamlMetaDataProvider();");
            sb.AppendLine("        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(global::System.Type type) => AppProvider.GetXamlType(type);");
            sb.AppendLine("        public global::Microsoft.UI.Xaml.Markup.IXamlType GetXamlType(string fullName) => AppProvider.GetXamlType(fullName);");
            sb.AppendLine("        public global::Microsoft.UI.Xaml.Markup.XmlnsDefinition[] GetXmlnsDefinitions() => AppProvider.GetXmlnsDefinitions();");
        }
        sb.AppendLine("    }");
        if (isApp)
        {
            sb.AppendLine("#if !DISABLE_XAML_GENERATED_MAIN");
            sb.AppendLine("    public static class Program");
            sb.AppendLine("    {");
            sb.AppendLine("        [global::System.STAThread]");
            sb.AppendLine("        static void Main(string[] args)");
            sb.AppendLine("        {");
            sb.AppendLine("            global::WinRT.ComWrappersSupport.InitializeComWrappers();");
            sb.AppendLine("            global::Microsoft.UI.Xaml.Application.Start((p) =>");
            sb.AppendLine("            {");
            sb.AppendLine("                var context = new global::Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(global::Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());");
            sb.AppendLine("                global::System.Threading.SynchronizationContext.SetSynchronizationContext(context);");
            sb.AppendLine("                new " + className + "();");
            sb.AppendLine("            });");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            sb.AppendLine("#endif");
        }
        if (ns != null)
        {
            sb.AppendLine("}");
        }
        return sb.ToString();
    }
}
