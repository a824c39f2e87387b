using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace Quaverex.App.Controls;

/// <summary>
/// A logo from a url, through the logo cache; while it loads, or when logos are off, nothing is
/// shown and the letter underneath shows through.
/// </summary>
public sealed class UrlImage : Image
{
    public static bool Enabled { get; set; } = true;

    public static readonly DependencyProperty UrlProperty = DependencyProperty.Register(
        nameof(Url), typeof(string), typeof(UrlImage), new PropertyMetadata(null, (d, _) => ((UrlImage)d).Load()));

    public string? Url
    {
        get => (string?)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    async void Load()
    {
        Source = null;
        string? url = Url;
        if (!Enabled || string.IsNullOrEmpty(url) || App.Logos == null) return;
        string? file = await App.Logos.GetAsync(url!, CancellationToken.None);
        // A recycled row may have moved on to another channel meanwhile.
        if (file == null || Url != url) return;
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(file);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 72;
            image.EndInit();
            image.Freeze();
            Source = image;
        }
        catch (Exception) { }
    }
}
