using System.Windows;

namespace ModManagerGUI
{
    public partial class App : Application
    {
    }
}
