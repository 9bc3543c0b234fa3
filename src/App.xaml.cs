using System.Windows;

namespace SyvaRex
{
  public partial class App : Application
  {
  }
}
