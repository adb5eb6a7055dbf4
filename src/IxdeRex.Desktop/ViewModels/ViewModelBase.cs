/*
 * Shared base for view models, giving them CommunityToolkit's property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxdeRex.Desktop.ViewModels;

public class ViewModelBase : ObservableObject
{
}
