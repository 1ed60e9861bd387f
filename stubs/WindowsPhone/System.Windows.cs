// Stand-in for the Windows Phone 8 SDK's System.Windows: plain elements that render nothing, and the XAML
// loading that Application.LoadComponent and PhoneApplicationFrame.Navigate do on the phone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum VerticalAlignment { Top, Center, Bottom, Stretch }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public sealed class DependencyProperty
    {
        internal string Name;
    }

    public static class MessageBox
    {
        /// <summary>
        /// Writes the text to the console and returns at once; on the phone, Show displays a
        /// dialog, waits for it to close and returns a MessageBoxResult.
        /// </summary>
        public static void Show(string messageBoxText)
        {
            Console.WriteLine(messageBoxText);
        }
    }

    public class UIElement
    {
        public Visibility Visibility { get; set; }
        public Dispatcher Dispatcher { get; } = new Dispatcher();
        public event EventHandler<GestureEventArgs> Tap;
        /// <summary>
        /// HasTapHandler and RaiseTap exist only in this stub, so the shell and the tests can fire
        /// Tap.
        /// </summary>
        public bool HasTapHandler => Tap != null;

        /// <summary>Raises Tap as a finger on this element would.</summary>
        public void RaiseTap()
        {
            Tap?.Invoke(this, new GestureEventArgs());
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty VerticalAlignmentProperty = new DependencyProperty { Name = "VerticalAlignment" };
        internal FrameworkElement Parent;
        internal readonly Dictionary<string, object> Names = new Dictionary<string, object>();
        internal readonly List<Action> Bindings = new List<Action>();
        object dataContext;

        public double Width { get; set; }
        public double Height { get; set; }
        public Thickness Margin { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }

        /// <summary>This element's own DataContext, else its parent's; setting it updates the bindings below it.</summary>
        public object DataContext
        {
            get { return dataContext ?? Parent?.DataContext; }
            set
            {
                dataContext = value;
                Bindings.ForEach(binding => binding());
            }
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            // Writes the CLR property of that name by reflection instead of storing a dependency
            // property value.
            GetType().GetProperty(dp.Name).SetValue(this, value);
        }

        public object FindName(string name)
        {
            return Names.TryGetValue(name, out object element) ? element : null;
        }
    }

    public class Application
    {
        static readonly XNamespace Xaml = "http://schemas.microsoft.com/winfx/2006/xaml";

        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        /// <summary>Builds below component the tree of the XAML that "/Assembly;component/Path" names.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string[] parts = resourceLocator.OriginalString.TrimStart('/').Split(";component/");
            Fill((FrameworkElement)component, ReadXaml(Assembly.Load(parts[0]), parts[1]), (FrameworkElement)component);
        }

        internal static XElement ReadXaml(Assembly assembly, string path)
        {
            return XElement.Load(assembly.GetManifestResourceStream(path));
        }

        internal static Type PageClass(Assembly assembly, string path)
        {
            return assembly.GetType((string)ReadXaml(assembly, path).Attribute(Xaml + "Class"));
        }

        static void Fill(FrameworkElement element, XElement xaml, FrameworkElement root)
        {
            foreach (XAttribute attribute in xaml.Attributes())
            {
                string text = attribute.Value;
                if (attribute.Name == Xaml + "Name")
                {
                    root.Names[text] = element;
                    continue;
                }
                if (attribute.Name.Namespace != XNamespace.None)
                {
                    continue;
                }
                EventInfo handler = element.GetType().GetEvent(attribute.Name.LocalName);
                PropertyInfo property = element.GetType().GetProperty(attribute.Name.LocalName);
                if (handler != null)
                {
                    handler.AddEventHandler(element, Delegate.CreateDelegate(handler.EventHandlerType, root, text));
                }
                else if (property == null || !property.CanWrite)
                {
                    // The phone's XAML parser fails on an unknown attribute instead of skipping
                    // it.
                    continue; // the stand-in has no such property
                }
                else if (text.StartsWith("{Binding "))
                {
                    string path = text.Substring(9).TrimEnd('}');
                    // The binding reads its value only when DataContext is set on the page root;
                    // unlike Silverlight, it never listens to PropertyChanged, so later changes in
                    // the source do not reach the element.
                    root.Bindings.Add(() => property.SetValue(element, element.DataContext?.GetType().GetProperty(path).GetValue(element.DataContext)));
                }
                else if (Convert(property.PropertyType, text) is object value)
                {
                    property.SetValue(element, value);
                }
            }
            foreach (XElement child in xaml.Elements())
            {
                string ns = child.Name.NamespaceName;
                string typeName = (ns.StartsWith("clr-namespace:") ? ns.Substring(14).Split(';')[0] : "System.Windows.Controls") + "." + child.Name.LocalName;
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).FirstOrDefault(t => t != null);
                if (type == null)
                {
                    continue; // a property element such as Page.Resources
                }
                FrameworkElement created = (FrameworkElement)Activator.CreateInstance(type);
                created.Parent = element;
                Fill(created, child, root);
                if (element is Panel panel)
                {
                    panel.Children.Add(created);
                }
                else if (element is Pivot pivot)
                {
                    pivot.Items.Add(created);
                }
                else
                {
                    ((ContentControl)element).Content = created;
                }
            }
        }

        static object Convert(Type type, string text)
        {
            if (text.StartsWith("{"))
            {
                // Markup extensions other than Binding, and values of types other than string,
                // bool, double or an enum, are dropped here, whereas the phone converts them.
                return null;
            }
            if (type == typeof(string))
            {
                return text;
            }
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type == typeof(double))
            {
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            return type.IsEnum ? Enum.Parse(type, text) : null;
        }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        /// <summary>The stand-in has one thread of its own: the action runs at once.</summary>
        public void BeginInvoke(Action a)
        {
            a();
        }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : EventArgs
    {
    }
}
