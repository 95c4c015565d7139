namespace Hub.Wpf
{
    public partial class MainWindow
    {
    }
}
