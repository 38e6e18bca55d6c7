/*
 * Lets any DependencyObject carry an attached string Name, read and written through GetName and
 * SetName.
 */
using System.Windows;
using System.Xml.Serialization;

namespace Ellevo.Windows.Controls {
    public static class Serialization {

        public static string GetName(DependencyObject obj) {
            return (string) obj.GetValue(NameProperty);
        }

        public static void SetName(DependencyObject obj, string name) {
            obj.SetValue(NameProperty, name);
        }

        /// <summary>
        /// Registered without metadata, so an object never given a Name reads back null.
        /// </summary>
        public static DependencyProperty NameProperty = DependencyProperty.RegisterAttached(
            "Name", typeof(string), typeof(Serialization));

    }
}
