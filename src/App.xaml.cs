using System.Windows;

namespace TalneRo
{
    public partial class App : Application
    {
    }
}
