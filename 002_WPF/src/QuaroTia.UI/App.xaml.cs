using System.Windows;

namespace QuaroTia.UI
{
    public partial class App : Application
    {
    }
}
