using LorvoVex.Client.ViewModels;

namespace LorvoVex.Client.Services;

/// <summary>
/// Maps each view model type to the factory that MainViewModel registers for it. The factory is
/// called on every navigation, so it decides whether a fresh or a shared instance is shown.
/// </summary>
public sealed class NavigationService
{
    private readonly Dictionary<Type, Func<BaseViewModel>> factories = new();

    public event Action<BaseViewModel>? CurrentViewModelChanged;

    public void Register<T>(Func<T> factory) where T : BaseViewModel
    {
        factories[typeof(T)] = () => factory();
    }

    public void NavigateTo<T>() where T : BaseViewModel
    {
        // Handlers may navigate again from inside the event, so nothing runs after it.
        CurrentViewModelChanged?.Invoke(factories[typeof(T)]());
    }
}
