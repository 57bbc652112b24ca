// Stand-in for the Windows Phone 8.1 SDK: reads the app's .xaml files at run time by reflection,
// and keeps {Binding} values live.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Markup;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using WindowsPhone;

namespace WindowsPhone
{
    internal static class XamlLoader
    {
        private const string XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>The runtime's element types by name, from the Windows.UI.Xaml namespaces.</summary>
        private static readonly Dictionary<string, Type> XamlTypes = typeof(XamlLoader).Assembly.GetTypes()
            .Where(t => t.IsPublic && t.Namespace != null && t.Namespace.StartsWith("Windows.UI.Xaml"))
            .GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());

        /// <summary>Fills component from the .xaml file that an ms-appx:/// address names.</summary>
        public static void Load(object component, Uri location)
        {
            // The ms-appx address is turned into a plain file path by dropping the scheme and the
            // leading slashes, so the .xaml files must sit beside the program's binaries.
            var path = Path.Combine(AppContext.BaseDirectory, location.AbsolutePath.TrimStart('/'));
            var root = XDocument.Load(path).Root;
            var element = component as FrameworkElement;
            var scope = new Dictionary<string, object>();
            if (element != null)
            {
                element.NameScope = scope;
            }
            new Reader(component, scope).Fill(component, root, new Stack<object>());
            if (element != null)
            {
                BindingExpression.RefreshTree(element);
            }
        }

        /// <summary>Converts an attribute's text or a bound value to a property's type.</summary>
        public static object ConvertTo(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null || type.IsInstanceOfType(value))
            {
                return value;
            }
            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type == typeof(string) || type == typeof(object))
            {
                return text;
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(Brush))
            {
                return new SolidColorBrush(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private sealed class Reader
        {
            private readonly object root;
            private readonly Dictionary<string, object> scope;

            public Reader(object root, Dictionary<string, object> scope)
            {
                this.root = root;
                this.scope = scope;
            }

            public void Fill(object target, XElement xml, Stack<object> ancestors)
            {
                ancestors.Push(target);
                foreach (var attribute in xml.Attributes().Where(a => !a.IsNamespaceDeclaration))
                {
                    SetAttribute(target, attribute, ancestors);
                }
                foreach (var child in xml.Elements())
                {
                    var dot = child.Name.LocalName.IndexOf('.');
                    if (dot < 0)
                    {
                        AddContent(target, Create(child, ancestors));
                        continue;
                    }
                    var propertyName = child.Name.LocalName.Substring(dot + 1);
                    var items = child.Elements().Select(e => Create(e, ancestors)).ToList();
                    if (propertyName == "VisualStateGroups")
                    {
                        ((FrameworkElement)target).VisualStateGroups.AddRange(items.Cast<VisualStateGroup>());
                    }
                    else if (propertyName == "Resources")
                    {
                        foreach (var item in items)
                        {
                            ((FrameworkElement)target).Resources[Key(child.Elements().ElementAt(items.IndexOf(item)))] = item;
                        }
                    }
                    else
                    {
                        SetOrAdd(target, target.GetType().GetProperty(propertyName), items);
                    }
                }
                ancestors.Pop();
            }

            private static string Key(XElement xml)
            {
                return (string)xml.Attribute(XName.Get("Key", XamlNamespace)) ?? (string)xml.Attribute(XName.Get("Name", XamlNamespace));
            }

            private object Create(XElement xml, Stack<object> ancestors)
            {
                var type = FindType(xml.Name);
                if (type == typeof(DataTemplate))
                {
                    var content = xml.Elements().Single();
                    var parents = new Stack<object>(ancestors.Reverse());
                    return new DataTemplate
                    {
                        Factory = () => (FrameworkElement)new Reader(root, new Dictionary<string, object>()).Create(content, parents)
                    };
                }
                var value = Activator.CreateInstance(type);
                var name = (string)xml.Attribute(XName.Get("Name", XamlNamespace));
                if (name != null)
                {
                    scope[name] = value;
                    var element = value as FrameworkElement;
                    if (element != null)
                    {
                        element.Name = name;
                    }
                    var state = value as VisualState;
                    if (state != null)
                    {
                        state.Name = name;
                    }
                }
                Fill(value, xml, ancestors);
                return value;
            }

            private static Type FindType(XName name)
            {
                Type type;
                var ns = name.NamespaceName;
                if (ns.StartsWith("using:"))
                {
                    var fullName = ns.Substring("using:".Length) + "." + name.LocalName;
                    return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).First(t => t != null);
                }
                if (XamlTypes.TryGetValue(name.LocalName, out type))
                {
                    return type;
                }
                throw new InvalidOperationException("The XAML runtime has no element " + name.LocalName);
            }

            private void SetAttribute(object target, XAttribute attribute, Stack<object> ancestors)
            {
                var name = attribute.Name.LocalName;
                if (attribute.Name.NamespaceName != string.Empty)
                {
                    return;
                }
                var animation = target as ObjectAnimationUsingKeyFrames;
                if (animation != null && name == "Storyboard.TargetName")
                {
                    animation.TargetName = attribute.Value;
                    return;
                }
                if (animation != null && name == "Storyboard.TargetProperty")
                {
                    animation.TargetProperty = attribute.Value;
                    return;
                }
                var eventInfo = target.GetType().GetEvent(name);
                if (eventInfo != null)
                {
                    var handler = root.GetType().GetMethod(attribute.Value, Members);
                    eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, root, handler));
                    return;
                }
                // Layout, style and attached properties mean nothing on the text phone.
                var property = target.GetType().GetProperty(name);
                if (property == null || !property.CanWrite)
                {
                    return;
                }
                var text = attribute.Value.Trim();
                if (!text.StartsWith("{"))
                {
                    property.SetValue(target, ConvertTo(attribute.Value, property.PropertyType));
                    return;
                }
                var extension = MarkupExtension.Parse(text);
                if (extension.Name == "StaticResource")
                {
                    property.SetValue(target, FindResource(extension.Argument, ancestors));
                }
                else if (extension.Name == "Binding")
                {
                    var binding = new BindingExpression((DependencyObject)target, property, extension.Argument);
                    // Only Path, Mode, Source, ElementName and RelativeSource are read. Any other
                    // setting, such as Converter, ConverterParameter, FallbackValue or
                    // TargetNullValue, is silently ignored, whereas Windows Runtime honours them.
                    foreach (var pair in extension.Settings)
                    {
                        if (pair.Key == "Path")
                        {
                            binding.Path = pair.Value;
                        }
                        else if (pair.Key == "Mode")
                        {
                            // Any mode other than TwoWay behaves as one-way here. A Mode=OneTime
                            // binding still refreshes on every change, unlike Windows Runtime,
                            // which reads a OneTime binding only once.
                            binding.TwoWay = pair.Value == "TwoWay";
                        }
                        else if (pair.Key == "Source")
                        {
                            binding.Source = FindResource(MarkupExtension.Parse(pair.Value).Argument, ancestors);
                        }
                        else if (pair.Key == "ElementName")
                        {
                            binding.ElementName = pair.Value;
                        }
                        else if (pair.Key == "RelativeSource")
                        {
                            // Whatever RelativeSource names is taken as Self here. Windows Runtime
                            // also accepts TemplatedParent, which binds to the control that the
                            // template belongs to.
                            binding.Self = true;
                        }
                    }
                    ((DependencyObject)target).Bindings.Add(binding);
                }
            }

            private static object FindResource(string key, IEnumerable<object> ancestors)
            {
                // Only the Resources of the enclosing elements are searched, nearest first.
                // Windows Runtime also falls back to the application's resources and the theme
                // resources. A key found nowhere makes First throw InvalidOperationException
                // rather than a XAML parse error.
                return ancestors.OfType<FrameworkElement>().Select(e => e.Resources).First(r => r.ContainsKey(key))[key];
            }

            private static void AddContent(object target, object child)
            {
                var attribute = target.GetType().GetCustomAttribute<ContentPropertyAttribute>();
                SetOrAdd(target, target.GetType().GetProperty(attribute.Name), new List<object> { child });
            }

            private static void SetOrAdd(object target, PropertyInfo property, List<object> items)
            {
                var list = property.GetValue(target) as IList;
                if (list != null && !property.CanWrite)
                {
                    items.ForEach(item => list.Add(item));
                }
                else
                {
                    property.SetValue(target, items.Single());
                }
                foreach (var element in items.OfType<FrameworkElement>())
                {
                    element.Parent = target as FrameworkElement;
                }
            }
        }

        /// <summary>A {Name arg, Key=Value, ...} markup extension.</summary>
        private sealed class MarkupExtension
        {
            public string Name;
            public string Argument;
            public readonly List<KeyValuePair<string, string>> Settings = new List<KeyValuePair<string, string>>();

            public static MarkupExtension Parse(string text)
            {
                text = text.Trim().TrimStart('{');
                text = text.Substring(0, text.Length - 1).Trim();
                var space = text.IndexOf(' ');
                var extension = new MarkupExtension { Name = space < 0 ? text : text.Substring(0, space) };
                var parts = new List<string>();
                int depth = 0, start = space < 0 ? text.Length : space + 1;
                for (var i = start; i <= text.Length; i++)
                {
                    if (i == text.Length || (text[i] == ',' && depth == 0))
                    {
                        parts.Add(text.Substring(start, i - start).Trim());
                        start = i + 1;
                    }
                    else if (text[i] == '{')
                    {
                        depth++;
                    }
                    else if (text[i] == '}')
                    {
                        depth--;
                    }
                }
                foreach (var part in parts.Where(p => p.Length > 0))
                {
                    var equals = part.IndexOf('=');
                    if (equals < 0 || part.IndexOf('{') >= 0 && part.IndexOf('{') < equals)
                    {
                        extension.Argument = part;
                    }
                    else
                    {
                        extension.Settings.Add(new KeyValuePair<string, string>(part.Substring(0, equals).Trim(), part.Substring(equals + 1).Trim()));
                    }
                }
                return extension;
            }
        }
    }
}

namespace Windows.UI.Xaml
{
    /// <summary>
    /// A {Binding} on one property: follows its path from the data context (or the given source),
    /// listens to every INotifyPropertyChanged along the way, and writes back when two-way.
    /// </summary>
    internal sealed class BindingExpression
    {
        private readonly DependencyObject target;
        private readonly List<INotifyPropertyChanged> listening = new List<INotifyPropertyChanged>();
        private bool updating;

        public BindingExpression(DependencyObject target, global::System.Reflection.PropertyInfo property, string path)
        {
            this.target = target;
            Property = property;
            Path = path;
        }

        public global::System.Reflection.PropertyInfo Property { get; private set; }

        public string Path { get; set; }

        public bool TwoWay { get; set; }

        public object Source { get; set; }

        public bool Self { get; set; }

        public string ElementName { get; set; }

        /// <summary>Refreshes the bindings of an element and everything below it.</summary>
        public static void RefreshTree(FrameworkElement root)
        {
            foreach (var element in root.Tree().ToList())
            {
                foreach (var binding in element.Bindings.ToList())
                {
                    binding.Refresh();
                }
            }
        }

        public void Refresh()
        {
            foreach (var source in listening)
            {
                source.PropertyChanged -= OnSourceChanged;
            }
            listening.Clear();
            var value = Resolve(Parts().Length);
            updating = true;
            try
            {
                // A value that ConvertTo cannot convert throws here, out of Refresh. In Windows
                // Runtime a failed binding does not throw: it reports a binding error and leaves
                // the target without the bound value.
                Property.SetValue(target, XamlLoader.ConvertTo(value, Property.PropertyType));
            }
            finally
            {
                updating = false;
            }
        }

        public void WriteBack()
        {
            var parts = Parts();
            if (!TwoWay || updating || parts.Length == 0)
            {
                return;
            }
            var owner = Resolve(parts.Length - 1);
            var property = owner == null ? null : owner.GetType().GetProperty(parts.Last());
            if (property != null)
            {
                property.SetValue(owner, XamlLoader.ConvertTo(Property.GetValue(target), property.PropertyType));
            }
        }

        private string[] Parts()
        {
            return string.IsNullOrEmpty(Path) || Path == "." ? new string[0] : Path.Split('.');
        }

        /// <summary>Follows the first count steps of the path, listening to each object passed.</summary>
        private object Resolve(int count)
        {
            var element = target as FrameworkElement;
            var value = Source ?? (Self ? target : ElementName != null ? element.FindName(ElementName) : element?.DataContext);
            foreach (var part in Parts().Take(count))
            {
                if (value == null)
                {
                    return null;
                }
                var notifying = value as INotifyPropertyChanged;
                if (notifying != null && !listening.Contains(notifying))
                {
                    notifying.PropertyChanged += OnSourceChanged;
                    listening.Add(notifying);
                }
                var property = value.GetType().GetProperty(part);
                value = property == null ? null : property.GetValue(value);
            }
            return value;
        }

        private void OnSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!updating)
            {
                TextPhone.Invoke(Refresh);
            }
        }
    }
}
