/*
 * Lists the kinds of news section; its default value is News.
 */
using System.Windows;

namespace Hub.Wpf.Views;

internal enum NewsSectionKind
{
    News,
    Events,
}
