// Stand-in for Silverlight's XAML parser: Application.LoadComponent reads a page's
// embedded .xaml at run time into the component: elements by xmlns (clr-namespace and
// the presentation namespace), attributes as properties converted to their type, events
// bound to the root's methods, attached properties through Owner.SetX, property elements,
// content, x:Name and x:Key, and {StaticResource} and {Binding Path[, Source=...]}, which is
// evaluated once against the inherited DataContext.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Markup;
using System.Xml.Linq;
using Microsoft.Phone.Xaml;

namespace System.Windows
{
    internal class XamlLoader
    {
        private static readonly XNamespace X = XamlNamespaces.Xaml;

        private readonly object root;
        private readonly Assembly localAssembly;
        private readonly Dictionary<string, object> names = new Dictionary<string, object>();
        private readonly List<Action> bindings = new List<Action>();

        private XamlLoader(object root)
        {
            this.root = root;
            localAssembly = root.GetType().Assembly;
        }

        /// <summary>Reads "/Assembly;component/Path.xaml" into the component.</summary>
        public static void Load(object component, Uri resourceLocator)
        {
            var locator = resourceLocator.OriginalString;
            var resourceName = locator.Substring(locator.IndexOf(";component/", StringComparison.Ordinal) + ";component/".Length);
            var stream = component.GetType().Assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new InvalidOperationException("No XAML resource " + resourceName + " in " + component.GetType().Assembly.GetName().Name);

            var loader = new XamlLoader(component);
            using (stream)
                loader.Populate(component, XDocument.Load(stream).Root);
            var element = component as FrameworkElement;
            if (element != null)
                element.NameScope = loader.names;
            foreach (var binding in loader.bindings)
                binding();
        }

        /// <summary>The class that the XAML resource at this path is the markup of.</summary>
        public static Type ClassOf(Assembly assembly, string resourceName)
        {
            var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
                return null;
            using (stream)
                return assembly.GetType((string)XDocument.Load(stream).Root.Attribute(X + "Class"), true);
        }

        private object Create(XElement element)
        {
            var instance = Activator.CreateInstance(ResolveType(element.Name));
            Populate(instance, element);
            return instance;
        }

        private void Populate(object instance, XElement element)
        {
            foreach (var attribute in element.Attributes().Where(a => !a.IsNamespaceDeclaration))
            {
                if (attribute.Name == X + "Name")
                {
                    names[attribute.Value] = instance;
                    if (instance is FrameworkElement)
                        ((FrameworkElement)instance).Name = attribute.Value;
                }
                else if (attribute.Name.Namespace == X || attribute.Name.Namespace.NamespaceName.StartsWith("http://schemas.openxmlformats.org", StringComparison.Ordinal))
                {
                    continue;
                }
                else if (attribute.Name.LocalName.Contains('.'))
                {
                    var ns = attribute.Name.Namespace == XNamespace.None ? element.GetDefaultNamespace() : attribute.Name.Namespace;
                    var parts = attribute.Name.LocalName.Split('.');
                    SetAttached(ResolveType(ns + parts[0]), parts[1], instance, attribute.Value);
                }
                else
                {
                    SetMember(instance, attribute.Name.LocalName, attribute.Value);
                }
            }

            foreach (var node in element.Nodes())
            {
                var text = node as XText;
                var child = node as XElement;
                if (text != null && !string.IsNullOrWhiteSpace(text.Value))
                    AddContent(instance, text.Value.Trim(), null);
                else if (child != null && child.Name.LocalName.Contains('.'))
                    SetPropertyElement(instance, child);
                else if (child != null)
                    AddContent(instance, Create(child), (string)child.Attribute(X + "Key"));
            }
        }

        private void SetPropertyElement(object instance, XElement element)
        {
            var parts = element.Name.LocalName.Split('.');
            var owner = ResolveType(element.Name.Namespace + parts[0]);
            var values = element.Elements().Select(e => new { Value = Create(e), Key = (string)e.Attribute(X + "Key") }).ToList();
            if (!owner.IsInstanceOfType(instance))
            {
                SetAttachedValue(owner, parts[1], instance, values.Single().Value);
                return;
            }

            var property = instance.GetType().GetProperty(parts[1]);
            var current = property.GetValue(instance);
            if (current is IDictionary || (current is IList && !(values.Count == 1 && property.PropertyType.IsInstanceOfType(values[0].Value) && property.CanWrite)))
            {
                foreach (var value in values)
                    Add(current, value.Value, value.Key);
            }
            else
            {
                property.SetValue(instance, values.Single().Value);
            }
        }

        private void AddContent(object instance, object content, string key)
        {
            var attribute = instance.GetType().GetCustomAttribute<ContentPropertyAttribute>(true);
            if (attribute == null)
            {
                Add(instance, content, key);
                return;
            }
            var property = instance.GetType().GetProperty(attribute.Name);
            var current = property.GetValue(instance);
            if (current is IList && !(content is string && property.PropertyType == typeof(object)))
                Add(current, content, key);
            else
                property.SetValue(instance, Convert(content, property.PropertyType));
        }

        private static void Add(object collection, object value, string key)
        {
            if (collection is IDictionary)
                ((IDictionary)collection).Add(key, value);
            else
                ((IList)collection).Add(value);
        }

        private void SetMember(object instance, string name, string text)
        {
            var property = instance.GetType().GetProperty(name);
            if (property != null)
            {
                SetValue(instance, property.PropertyType, text, value => property.SetValue(instance, Convert(value, property.PropertyType)));
                return;
            }

            var eventInfo = instance.GetType().GetEvent(name);
            if (eventInfo == null)
                throw new InvalidOperationException(instance.GetType().Name + " has no property or event " + name);
            var method = root.GetType().GetMethod(text, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            eventInfo.AddEventHandler(instance, Delegate.CreateDelegate(eventInfo.EventHandlerType, root, method));
        }

        private void SetAttached(Type owner, string name, object instance, string text)
        {
            var setter = owner.GetMethod("Set" + name, BindingFlags.Static | BindingFlags.Public);
            var type = setter.GetParameters()[1].ParameterType;
            SetValue(instance, type, text, value => setter.Invoke(null, new[] { instance, Convert(value, type) }));
        }

        private static void SetAttachedValue(Type owner, string name, object instance, object value)
        {
            owner.GetMethod("Set" + name, BindingFlags.Static | BindingFlags.Public).Invoke(null, new[] { instance, value });
        }

        /// <summary>Sets a value written in an attribute: a markup extension or text.</summary>
        private void SetValue(object instance, Type type, string text, Action<object> set)
        {
            var trimmed = text.Trim();
            if (trimmed.StartsWith("{Binding", StringComparison.Ordinal))
            {
                var binding = ParseBinding(trimmed);
                // Only Source, DataContext and Path are used when the binding is applied.
                // ParseBinding stores any other key, such as ElementName, Mode, Converter or
                // FallbackValue, but this stub ignores it, unlike Silverlight, which honours each
                // of them.
                bindings.Add(() =>
                {
                    object source;
                    if (!binding.TryGetValue("Source", out source))
                        source = (instance as FrameworkElement)?.DataContext;
                    object path;
                    binding.TryGetValue("Path", out path);
                    try
                    {
                        foreach (var part in ((string)path ?? string.Empty).Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries))
                            source = source?.GetType().GetProperty(part)?.GetValue(source);
                    }
                    catch (TargetInvocationException)
                    {
                        // as the binding engine does, a property that fails leaves the target unset
                        return;
                    }
                    if (source != null || !type.IsValueType)
                        set(source);
                });
            }
            else if (trimmed.StartsWith("{StaticResource ", StringComparison.Ordinal))
            {
                set(FindResource(trimmed.Substring(16, trimmed.Length - 17).Trim()));
            }
            else
            {
                set(text);
            }
        }

        private Dictionary<string, object> ParseBinding(string text)
        {
            var result = new Dictionary<string, object>();
            var body = text.Substring("{Binding".Length, text.Length - "{Binding".Length - 1);
            int depth = 0, start = 0;
            var parts = new List<string>();
            for (int i = 0; i <= body.Length; i++)
            {
                if (i == body.Length || (body[i] == ',' && depth == 0))
                {
                    parts.Add(body.Substring(start, i - start).Trim());
                    start = i + 1;
                }
                else if (body[i] == '{')
                    depth++;
                else if (body[i] == '}')
                    depth--;
            }
            foreach (var part in parts.Where(p => p.Length > 0))
            {
                var equals = part.IndexOf('=');
                if (equals < 0)
                {
                    result["Path"] = part;
                    continue;
                }
                var key = part.Substring(0, equals).Trim();
                var value = part.Substring(equals + 1).Trim();
                result[key] = value.StartsWith("{StaticResource ", StringComparison.Ordinal)
                    ? FindResource(value.Substring(16, value.Length - 17).Trim())
                    : value;
            }
            return result;
        }

        /// <summary>
        /// Looks only in the root element's Resources and then in the application's. Silverlight's
        /// StaticResource also searches the resources of the element's ancestors in the markup, so
        /// a key declared in an inner panel's Resources throws here.
        /// </summary>
        private object FindResource(string key)
        {
            var element = root as FrameworkElement;
            if (element != null && element.Resources.ContainsKey(key))
                return element.Resources[key];
            var application = root as Application ?? Application.Current;
            if (application.Resources.ContainsKey(key))
                return application.Resources[key];
            throw new InvalidOperationException("No resource named " + key);
        }

        private static object Convert(object value, Type type)
        {
            if (type == typeof(string))
                return value == null ? null : value.ToString();
            var text = value as string;
            if (text == null || type.IsInstanceOfType(value))
                return value;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(Uri))
                return new Uri(text, UriKind.RelativeOrAbsolute);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            return System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private Type ResolveType(XName name)
        {
            var ns = name.NamespaceName;
            if (ns == XamlNamespaces.Presentation)
            {
                var assembly = typeof(FrameworkElement).Assembly;
                var type = XamlNamespaces.PresentationClrNamespaces.Select(n => assembly.GetType(n + "." + name.LocalName)).FirstOrDefault(t => t != null);
                if (type != null)
                    return type;
            }
            else if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                var parts = ns.Substring("clr-namespace:".Length).Split(';');
                var assembly = parts.Length > 1 ? Assembly.Load(parts[1].Substring("assembly=".Length)) : localAssembly;
                return assembly.GetType(parts[0] + "." + name.LocalName, true);
            }
            throw new InvalidOperationException("Unknown XAML type " + name);
        }
    }
}
