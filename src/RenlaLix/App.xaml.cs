using System.Windows;

namespace RenlaLix;

public partial class App : Application
{
}
