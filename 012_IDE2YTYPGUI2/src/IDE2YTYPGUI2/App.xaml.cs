namespace IDE2YTYPGUI2 {
    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : System.Windows.Application {
    }
}
