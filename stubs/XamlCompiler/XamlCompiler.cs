// Stand-in for the Windows Phone 8.1 SDK's XAML compiler: for each .xaml with an x:Class it writes
// the class's other half (base class, a field for each x:Name, InitializeComponent, and Main for
// the App), as the SDK's markup compiler does in its *.g.i.cs files.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Text;

#pragma warning disable RS2008 // no analyzer release tracking for a stand-in

namespace XamlCompiler
{
    [Generator(LanguageNames.CSharp)]
    public sealed class XamlGenerator : IIncrementalGenerator
    {
        const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        static readonly string[] XamlNamespaces =
        {
            "Windows.UI.Xaml", "Windows.UI.Xaml.Controls", "Windows.UI.Xaml.Controls.Primitives",
            "Windows.UI.Xaml.Data", "Windows.UI.Xaml.Media", "Windows.UI.Xaml.Media.Animation",
            "Windows.UI.Xaml.Media.Imaging", "Windows.UI.Xaml.Shapes", "Windows.UI.Xaml.Documents",
            "Windows.UI.Xaml.Navigation",
        };

        static readonly DiagnosticDescriptor BadXaml = new DiagnosticDescriptor(
            "XAML0001", "XAML cannot be read", "{0} cannot be read: {1}", "XamlCompiler",
            DiagnosticSeverity.Error, isEnabledByDefault: true);

        static readonly DiagnosticDescriptor UnknownType = new DiagnosticDescriptor(
            "XAML0002", "XAML element type not found", "{0}: no type for element '{1}' ({2})", "XamlCompiler",
            DiagnosticSeverity.Warning, isEnabledByDefault: true);

        static readonly DiagnosticDescriptor BadName = new DiagnosticDescriptor(
            "XAML0003", "Unusable x:Name", "{0}: x:Name '{1}' is a duplicate or not a C# identifier", "XamlCompiler",
            DiagnosticSeverity.Error, isEnabledByDefault: true);

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var projectDir = context.AnalyzerConfigOptionsProvider.Select((options, _) =>
                options.GlobalOptions.TryGetValue("build_property.ProjectDir", out var dir) ? dir : "");
            var files = context.AdditionalTextsProvider
                .Where(file => file.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Combine(projectDir)
                .Combine(context.CompilationProvider);
            context.RegisterSourceOutput(files, (spc, input) => Generate(spc, input.Left.Left, input.Left.Right, input.Right));
        }

        static void Generate(SourceProductionContext spc, AdditionalText file, string projectDir, Compilation compilation)
        {
            var path = RelativePath(file.Path, projectDir);
            XDocument doc;
            try
            {
                var text = file.GetText(spc.CancellationToken) ?? throw new XmlException("the file cannot be read");
                doc = XDocument.Parse(text.ToString(), LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                spc.ReportDiagnostic(Diagnostic.Create(BadXaml, At(file.Path, e.LineNumber, e.LinePosition), path, e.Message));
                return;
            }

            var root = doc.Root;
            var xClass = (string)root.Attribute(XName.Get("Class", XamlNs));
            if (string.IsNullOrEmpty(xClass))
                return;
            var dot = xClass.LastIndexOf('.');
            var ns = dot < 0 ? null : xClass.Substring(0, dot);
            var className = xClass.Substring(dot + 1);

            var baseType = Resolve(compilation, root);
            if (baseType == null)
                spc.ReportDiagnostic(Diagnostic.Create(UnknownType, At(file.Path, root), path, root.Name.LocalName, root.Name.NamespaceName));
            var isApp = false;
            for (var t = baseType; t != null; t = t.BaseType)
                isApp |= t.ToDisplayString() == "Windows.UI.Xaml.Application";

            var fields = new List<KeyValuePair<string, string>>();
            var names = new HashSet<string>();
            foreach (var element in Elements(root))
            {
                var name = (string)element.Attribute(XName.Get("Name", XamlNs));
                if (name == null)
                    continue;
                if (!SyntaxFacts.IsValidIdentifier(name) || SyntaxFacts.GetKeywordKind(name) != SyntaxKind.None || !names.Add(name))
                {
                    spc.ReportDiagnostic(Diagnostic.Create(BadName, At(file.Path, element), path, name));
                    continue;
                }
                var type = Resolve(compilation, element);
                if (type == null)
                    spc.ReportDiagnostic(Diagnostic.Create(UnknownType, At(file.Path, element), path, element.Name.LocalName, element.Name.NamespaceName));
                fields.Add(new KeyValuePair<string, string>(name, type == null ? "global::Windows.UI.Xaml.FrameworkElement" : Global(type)));
            }

            var sb = new StringBuilder();
            sb.AppendLine("// <auto-generated/>");
            sb.AppendLine("// Written by the stand-in for the Windows Phone 8.1 SDK's XAML compiler from " + path + ".");
            sb.AppendLine("#pragma warning disable");
            var indent = "";
            if (ns != null)
            {
                sb.AppendLine("namespace " + ns);
                sb.AppendLine("{");
                indent = "    ";
            }
            sb.AppendLine(indent + "partial class " + className + (baseType == null ? "" : " : " + Global(baseType)));
            sb.AppendLine(indent + "{");
            foreach (var field in fields)
                sb.AppendLine(indent + "    private " + field.Value + " " + field.Key + ";");
            sb.AppendLine(indent + "    private bool _contentLoaded;");
            sb.AppendLine();
            sb.AppendLine(indent + "    public void InitializeComponent()");
            sb.AppendLine(indent + "    {");
            sb.AppendLine(indent + "        if (_contentLoaded)");
            sb.AppendLine(indent + "            return;");
            sb.AppendLine(indent + "        _contentLoaded = true;");
            sb.AppendLine(indent + "        global::Windows.UI.Xaml.Application.LoadComponent(this, new global::System.Uri(\"ms-appx:///" + path + "\"));");
            if (!isApp)
                foreach (var field in fields)
                    sb.AppendLine(indent + "        " + field.Key + " = (" + field.Value + ")this.FindName(\"" + field.Key + "\");");
            sb.AppendLine(indent + "    }");
            if (isApp)
            {
                sb.AppendLine();
                sb.AppendLine(indent + "    static void Main(string[] args)");
                sb.AppendLine(indent + "    {");
                sb.AppendLine(indent + "        global::Windows.UI.Xaml.Application.Start(p => new " + className + "());");
                sb.AppendLine(indent + "    }");
            }
            sb.AppendLine(indent + "}");
            if (ns != null)
                sb.AppendLine("}");

            var hint = new string(path.Select(c => char.IsLetterOrDigit(c) || c == '.' ? c : '_').ToArray());
            spc.AddSource(hint + ".g.cs", SourceText.From(sb.ToString(), Encoding.UTF8));
        }

        /// <summary>The elements below root whose x:Name makes a field: not property elements
        /// (Grid.RowDefinitions; their children are), nor anything inside a template.</summary>
        static IEnumerable<XElement> Elements(XElement parent)
        {
            foreach (var child in parent.Elements())
            {
                var local = child.Name.LocalName;
                var isProperty = local.IndexOf('.') >= 0;
                if (!isProperty && local.EndsWith("Template", StringComparison.Ordinal))
                    continue;
                if (!isProperty)
                    yield return child;
                foreach (var e in Elements(child))
                    yield return e;
            }
        }

        static INamedTypeSymbol Resolve(Compilation compilation, XElement element)
        {
            var name = element.Name;
            if (name.NamespaceName == PresentationNs)
                return XamlNamespaces.Select(ns => compilation.GetTypeByMetadataName(ns + "." + name.LocalName)).FirstOrDefault(t => t != null);
            if (name.NamespaceName.StartsWith("using:", StringComparison.Ordinal))
                return compilation.GetTypeByMetadataName(name.NamespaceName.Substring(6) + "." + name.LocalName);
            return null;
        }

        static string Global(ITypeSymbol type) => type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);

        static string RelativePath(string path, string projectDir)
        {
            path = path.Replace('\\', '/');
            projectDir = projectDir.Replace('\\', '/');
            if (projectDir.Length > 0 && !projectDir.EndsWith("/", StringComparison.Ordinal))
                projectDir += "/";
            if (projectDir.Length > 1 && path.StartsWith(projectDir, StringComparison.OrdinalIgnoreCase))
                return path.Substring(projectDir.Length);
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        static Location At(string path, XElement element)
        {
            var info = (IXmlLineInfo)element;
            return At(path, info.LineNumber, info.LinePosition);
        }

        static Location At(string path, int line, int column)
        {
            var position = new LinePosition(Math.Max(line - 1, 0), Math.Max(column - 1, 0));
            return Location.Create(path, default, new LinePositionSpan(position, position));
        }
    }
}
