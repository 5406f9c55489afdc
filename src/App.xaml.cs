using System.Windows;

namespace RedDead2UnofficialGuide
{
    public partial class App : Application
    {
    }
}
