using System.Windows;

namespace SelveRo;

public partial class App : Application
{
}
