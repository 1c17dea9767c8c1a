/*
 * Code-behind for the About window, which only loads its XAML content.
 */
using System.Windows;
using ObmeLor.Services;

namespace ObmeLor;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }
}
