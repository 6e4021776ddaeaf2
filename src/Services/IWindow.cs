/*
 * Minimal window abstraction exposing the WPF Loaded event and a Show method.
 */
namespace DrasaVex.Services;

public interface IWindow
{
    event System.Windows.RoutedEventHandler Loaded;

    void Show();
}
