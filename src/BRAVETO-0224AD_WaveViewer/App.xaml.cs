using System.Windows;

namespace BRAVETO_0212ADM2_WaveViewer {
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application {
    }
}
