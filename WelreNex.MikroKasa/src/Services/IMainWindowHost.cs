/*
 * Exposes the main window view model and a method that shows the window and returns one.
 */
using WelreNex.MikroKasa.ViewModels;

namespace WelreNex.MikroKasa.Services
{
    public interface IMainWindowHost
    {
        MainWindowViewModel MainWindowViewModel { get; }
        MainWindowViewModel ShowMainWindow();
    }
}
