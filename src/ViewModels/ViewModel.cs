/*
 * Gives page view-models an observable base that also gets navigation callbacks. Each async hook
 * runs its synchronous counterpart and completes at once, so a subclass can override either form.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DrasaVex.ViewModels;

public abstract class ViewModel : ObservableObject, Wpf.Ui.Abstractions.Controls.INavigationAware
{
    public virtual System.Threading.Tasks.Task OnNavigatedToAsync()
    {
        OnNavigatedTo();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public virtual void OnNavigatedTo()
    {
    }

    public virtual System.Threading.Tasks.Task OnNavigatedFromAsync()
    {
        OnNavigatedFrom();
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public virtual void OnNavigatedFrom()
    {
    }
}
