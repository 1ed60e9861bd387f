// Stand-in for the phone's shell: starts the app as the phone would, prints its page as text, with a number
// before each thing a person can tap, and taps what each line `tap N` of standard input names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace PhoneShell
{
    static class Program
    {
        static void Main()
        {
            new CompanyHub.App();
            XElement task = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "WMAppManifest.xml")).Descendants("DefaultTask").First();
            CompanyHub.App.RootFrame.Navigate(new Uri("/" + (string)task.Attribute("NavigationPage"), UriKind.Relative));
            List<Action> taps = new List<Action>();
            string line = "";
            do
            {
                if (line.StartsWith("tap "))
                {
                    taps[int.Parse(line.Substring(4)) - 1]();
                }
                SpinWait.SpinUntil(() => !Walk(CompanyHub.App.RootFrame).OfType<ProgressBar>().Any(bar => bar.Visibility == Visibility.Visible));
                taps.Clear();
                foreach (object element in Walk(CompanyHub.App.RootFrame))
                {
                    if (element is UIElement tappable && tappable.HasTapHandler)
                    {
                        taps.Add(tappable.RaiseTap);
                        Console.Write("[" + taps.Count + "] ");
                    }
                    if (element is TextBlock text)
                    {
                        Console.WriteLine(text.Text);
                    }
                    if (element is LongListSelector list)
                    {
                        foreach (object item in list.ItemsSource ?? new object[0])
                        {
                            taps.Add(() => list.SelectedItem = item);
                            Console.WriteLine("[" + taps.Count + "] " + item.GetType().GetProperty("Name").GetValue(item));
                        }
                    }
                }
                Console.WriteLine();
            }
            while ((line = Console.ReadLine()) != null);
        }

        static IEnumerable<object> Walk(object element)
        {
            IEnumerable children = element is Panel panel ? panel.Children : element is Pivot pivot ? pivot.Items : element is ContentControl control ? new[] { control.Content } : new object[0];
            return new[] { element }.Concat(children.Cast<object>().SelectMany(Walk));
        }
    }
}
