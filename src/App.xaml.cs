using System.Windows;
using SelveRo.Theme;

namespace SelveRo;

public partial class App : Application
{
}
