/*
 * The start of the program. App.xaml opens MainWindow and holds the converters the windows share.
 */
using System.Windows;

namespace ValvoVio;

public partial class App : Application
{
}
