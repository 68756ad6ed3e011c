using System.Windows;

namespace McSEIS_AT_UPDATE
{
    /// <summary>
    /// App.xaml
    /// </summary>
    public partial class App : Application
    {


  }
}
