using System;
using System.Collections.Generic;
using System.ComponentModel;
using Quaverex.Core.Models;

namespace Quaverex.App.ViewModels;

/// <summary>Base for the UI's observable models.</summary>
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // No event is raised when the value is unchanged, which keeps bindings from updating
        // themselves in a loop.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>A channel row in the list.</summary>
public sealed class ChannelItem : Bindable
{
    public ChannelItem(Channel model, bool favorite)
    {
        Model = model;
        // The starting favorite state is assigned straight to the field, so constructing the item
        // raises no change event.
        _fav = favorite;
    }

    public Channel Model { get; }
    public string Id => Model.Id;
    public string Name => Model.Name;
    public string Group => Model.Group;
    public string Logo => Model.Logo;
    public bool IsDrm => Model.IsDrm;
    /// <summary>
    /// Rows that still need resolving show their quality label, or an empty string when there is
    /// none, instead of the kind.
    /// </summary>
    public string Kind => Model.NeedsResolve ? Model.Quality ?? "" : Model.Kind;
    public string Source => Model.Source;

    private bool _fav;
    public bool IsFavorite { get => _fav; set => Set(ref _fav, value); }

    private bool _active;
    public bool IsActive { get => _active; set => Set(ref _active, value); }

    /// <summary>First letter for the avatar shown when there is no logo.</summary>
    public string Initial
        => Name.Trim().Length > 0 ? Name.Trim().Substring(0, 1).ToUpperInvariant() : "؟";
}

/// <summary>The sidebar's tabs.</summary>
public enum MainTab { Channels, Quaverex2, Quaverex3, Quaverex4, Iptv, Favorites }

/// <summary>The status pill's colours.</summary>
public enum StatusKind { Idle, Loading, Live, Buffering, Paused, Error }

/// <summary>A group in the section picker; the empty key is "all".</summary>
public sealed record GroupChip(string Key, string Title, int Count);

/// <summary>A row of the IPTV browser: a server, a group, or the add-source action.</summary>
public sealed class NavItem
{
    public NavItem(string title, string subtitle, string logo, object target)
    {
        Title = title;
        Subtitle = subtitle;
        Logo = logo;
        Target = target;
        Mark = title.Trim().Length > 0 ? title.Trim().Substring(0, 1).ToUpperInvariant() : "؟";
    }

    public string Title { get; }
    public string Subtitle { get; }
    public string Logo { get; }
    public object Target { get; }
    /// <summary>The letter shown when there is no logo.</summary>
    public string Mark { get; init; }
    public bool IsAction { get; init; }
    public bool CanRemove { get; init; }
}
