// Stand-in for the Windows Phone 8 SDK's controls: plain elements with the properties that the app and the
// shell use; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
        public SolidColorBrush Background { get; set; }
    }

    public class Grid : Panel
    {
    }

    public class StackPanel : Panel
    {
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
        public SolidColorBrush Foreground { get; set; }
    }

    public class Image : FrameworkElement
    {
        public Stretch Stretch { get; set; }
        public ImageSource Source { get; set; }
    }

    public class ProgressBar : FrameworkElement
    {
    }

    public class ContentControl : FrameworkElement
    {
        public object Content { get; set; }
    }

    public class ScrollViewer : ContentControl
    {
    }

    public class SelectionChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Unlike Silverlight, whose constructor takes both removed and added items, this stub
        /// takes only the added items and has no RemovedItems.
        /// </summary>
        public SelectionChangedEventArgs(IList addedItems)
        {
            AddedItems = addedItems;
        }

        public IList AddedItems { get; }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte A, R, G, B;

        public static Color FromArgb(byte a, byte r, byte g, byte b)
        {
            return new Color { A = a, R = r, G = g, B = b };
        }
    }

    public static class Colors
    {
        public static Color White => Color.FromArgb(255, 255, 255, 255);
    }

    public class SolidColorBrush
    {
        public SolidColorBrush(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }
    }

    public enum Stretch { None, Fill, Uniform, UniformToFill }

    public abstract class ImageSource
    {
    }
}

namespace System.Windows.Media.Imaging
{
    /// <summary>Decodes nothing: keeps its UriSource, or the bytes that SetSource read.</summary>
    public class BitmapImage : ImageSource
    {
        public BitmapImage()
        {
        }

        public BitmapImage(Uri uriSource)
        {
            UriSource = uriSource;
        }

        public Uri UriSource { get; set; }
        /// <summary>
        /// Data exists only in this stub; the real BitmapImage exposes no raw bytes.
        /// </summary>
        public byte[] Data { get; private set; }

        public void SetSource(IO.Stream streamSource)
        {
            IO.MemoryStream copy = new IO.MemoryStream();
            streamSource.CopyTo(copy);
            Data = copy.ToArray();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        protected internal virtual void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
        }
    }

    public class PhoneApplicationFrame : ContentControl
    {
        /// <summary>Shows the page whose XAML in the app's assembly is named by source, as its x:Class.</summary>
        public bool Navigate(Uri source)
        {
            // Here the page is built and OnNavigatedTo runs before Navigate returns, whereas the
            // phone finishes navigation later; no back stack is kept, and the event arguments
            // carry no Uri.
            PhoneApplicationPage page = (PhoneApplicationPage)Activator.CreateInstance(Application.PageClass(Application.Current.GetType().Assembly, source.OriginalString.TrimStart('/')));
            Content = page;
            page.OnNavigatedTo(new System.Windows.Navigation.NavigationEventArgs());
            return true;
        }
    }

    public class Pivot : FrameworkElement
    {
        public List<object> Items { get; } = new List<object>();
    }

    public class PivotItem : ContentControl
    {
    }

    public class LongListSelector : FrameworkElement
    {
        object selectedItem;

        public IList ItemsSource { get; set; }
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;

        /// <summary>Setting it raises SelectionChanged, as a tap on that entry does.</summary>
        public object SelectedItem
        {
            get { return selectedItem; }
            set
            {
                if (Equals(selectedItem, value))
                {
                    return;
                }
                selectedItem = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(value == null ? new object[0] : new[] { value }));
            }
        }
    }
}
