/*
 * Abstract base giving view models property-change notification via ObservableObject.
 */
namespace LorvoVex.Client.ViewModels;

public abstract class BaseViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
}
