/*
 * Common base that gives view models property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace MeldeNix.App.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
