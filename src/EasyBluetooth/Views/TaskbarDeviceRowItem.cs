/*
 * A bindable row model for one device in a taskbar list. Update fills in the text, glyph and
 * opacity and decides whether the custom icon must be reloaded, and SetPosition enables the move
 * buttons. Each change raises a single PropertyChanged. Icon loads run in the background, and a
 * generation counter shared by Update, LoadImageAsync and Dispose makes stale loads discard their
 * result.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using EasyBluetooth.Models;
using Core;
using Localization2;

namespace EasyBluetooth.Views;

[Microsoft.UI.Xaml.Data.Bindable]
public sealed class TaskbarDeviceRowItem : INotifyPropertyChanged, IDisposable
{
    private bool _disposed;
    private string? _imageVersion;
    /// <summary>
    /// Bumped whenever the icon source changes or the row is disposed; a load publishes its image
    /// only if the number it captured still matches.
    /// </summary>
    private int _generation;

    public string Key { get; }
    public string DisplayName { get; private set; } = "";
    public string StatusText { get; private set; } = "";
    public string Glyph { get; private set; } = "\uE95F";
    public BitmapImage? Icon { get; private set; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsSelected { get; }
    public bool UpEnabled { get; private set; }
    public bool DownEnabled { get; private set; }
    public Visibility ButtonsVisibility => IsSelected ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ImageVisibility => Icon is null ? Visibility.Collapsed : Visibility.Visible;
    public Visibility GlyphVisibility => Icon is null ? Visibility.Visible : Visibility.Collapsed;
    public double RowOpacity { get; private set; } = 1.0;

    public TaskbarDeviceRowItem(string key, bool selected)
    {
        Key = key;
        IsSelected = selected;
    }

    /// <summary>
    /// A null property name tells bindings that every property changed, so the computed
    /// visibilities refresh too.
    /// </summary>
    private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));

    public void SetPosition(int index, int count)
    {
        UpEnabled = index > 0;
        // For example, index 0 of 3 disables Up and enables Down; a count of 1 disables both.
        DownEnabled = index < count - 1;
        Changed();
    }

    public void Update(DeviceModel? model, string name, string status, bool unavailable)
    {
        DisplayName = string.IsNullOrWhiteSpace(name) ? Localizer.Translate("TaskbarMulti.SavedDevice") : name;
        StatusText = status;
        Glyph = model?.DisplayIconGlyph ?? "\uE95F";
        RowOpacity = unavailable ? 0.6 : 1.0;
        var path = model?.IconConfig?.IsCustomIcon == true
            && !string.IsNullOrWhiteSpace(model.IconConfig.CustomIconFileName)
            ? StagedFiles.GetSafeDirectoryPath(model.IconConfig.CustomIconFileName)
            : null;
        // The key joins the path with its last-write ticks, so a rewritten file also triggers a
        // reload. Because _imageVersion starts null, the first Update always enters the branch.
        var imageVersion = path is null ? "" : $"{path}|{File.GetLastWriteTimeUtc(path).Ticks}";
        if (_imageVersion != imageVersion)
        {
            _imageVersion = imageVersion;
            _generation++;
            Icon = null;
            // Not awaited: Icon stays null and the glyph shows until the load finishes.
            if (path is not null) _ = LoadImageAsync(path, _generation);
        }
        Changed();
    }

    private async Task LoadImageAsync(string path, int generation)
    {
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            // A newer Update or Dispose may have happened during the read.
            if (_disposed || generation != _generation) return;
            var stream = new InMemoryRandomAccessStream();
            try
            {
                using (var w = new DataWriter(stream.GetOutputStreamAt(0)))
                {
                    w.WriteBytes(bytes);
                    await w.StoreAsync();
                }
                stream.Seek(0);
                // Decoding at 64 pixels wide limits memory for a small row icon.
                var image = new BitmapImage { DecodePixelWidth = 64 };
                await image.SetSourceAsync(stream);
                // Checked again because decoding is awaited as well.
                if (_disposed || generation != _generation) return;
                Icon = image;
                Changed();
            }
            finally
            {
                stream.Dispose();
            }
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        // No PropertyChanged is raised here; bumping the generation stops any pending load from
        // publishing.
        _disposed = true;
        _generation++;
        Icon = null;
    }
}
