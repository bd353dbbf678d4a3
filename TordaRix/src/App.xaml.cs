using System.Windows;

namespace TordaRix
{
    public partial class App : Application
    {
    }
}
