using System.Windows;

namespace galsaRen
{
    public partial class App : Application
    {
    }
}
