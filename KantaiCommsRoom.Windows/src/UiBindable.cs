/*
 * Gives derived view models a RaisePropertyChanged that defaults to the calling member's name.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace KantaiCommsRoom.Windows;

public abstract class UiBindable : ObservableObject
{
    protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
        OnPropertyChanged(propertyName);
}
