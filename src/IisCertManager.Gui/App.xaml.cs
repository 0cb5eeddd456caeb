using System.Windows;

namespace IisCertManager.Gui;

public partial class App : Application
{
}
