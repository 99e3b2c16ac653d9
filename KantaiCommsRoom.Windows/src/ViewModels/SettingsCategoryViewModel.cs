namespace KantaiCommsRoom.Windows.ViewModels;

/// <summary>
/// A category shown on the settings page, with its title and icon key.
/// </summary>
public sealed record SettingsCategoryViewModel(string Title, string IconKey);
