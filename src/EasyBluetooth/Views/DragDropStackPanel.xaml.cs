/*
 * A WinUI StackPanel that shows a drop marker during a drag and maps a pointer Y coordinate to an
 * insert index. On load it finds a child Border named "DropIndicator" and hides it; if there is
 * none, ShowDropIndicator and HideDropIndicator do nothing. Child Y offsets relative to the panel
 * are cached, dropped on load and on every size change, and rebuilt lazily. Callers show the
 * marker at an index, read it back with GetDropIndex, and hide it to reset the index to -1.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using System;
using System.Linq;

namespace EasyBluetooth.Views
{
    public sealed class DragDropStackPanel : StackPanel
    {
        private Border? _dropIndicator;
        private bool _isInitialized = false;
        private double[]? _childPositionsCache;
        private int _cacheVersion = 0;
        private static int _rebuildCacheCallCount = 0;
        private static int _transformToVisualCallCount = 0;

        public Border? DropIndicator => _dropIndicator;

        private int _dropIndex = -1;

        public DragDropStackPanel()
        {
            Loaded += OnLoaded;
            SizeChanged += OnSizeChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the panel re-enters the visual tree, so the flag limits
            // the indicator search to the first load.
            if (_isInitialized) return;
            _isInitialized = true;

            for (int i = 0; i < Children.Count; i++)
            {
                if (Children[i] is Border border && border.Name == "DropIndicator")
                {
                    _dropIndicator = border;
                    _dropIndicator.Opacity = 0;
                    Services.Logger.Info("[DragDropStackPanel] DropIndicator 初始化成功");
                    break;
                }
            }

            if (_dropIndicator == null)
            {
                Services.Logger.Warning("[DragDropStackPanel] DropIndicator NOT found in Children!");
            }

            InvalidatePositionCache();
        }

        private void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            InvalidatePositionCache();
        }

        private void InvalidatePositionCache()
        {
            _childPositionsCache = null;
            _cacheVersion++;
        }

        private double GetChildPosition(int index)
        {
            if (index < 0 || index >= Children.Count) return 0;
            // The length check also catches added or removed children when no size change has
            // fired.
            if (_childPositionsCache == null || _childPositionsCache.Length != Children.Count)
            {
                RebuildPositionCache();
            }
            return _childPositionsCache?[index] ?? index * 72;
        }

        private void RebuildPositionCache()
        {
            _rebuildCacheCallCount++;
            _childPositionsCache = new double[Children.Count];
            for (int i = 0; i < Children.Count; i++)
            {
                try
                {
                    var child = Children[i];
                    _transformToVisualCallCount++;
                    // TransformToVisual can throw, for example for a child not in the visual tree,
                    // so a failed child gets an estimate of 50 per index (index 3 gives 150).
                    var transform = child.TransformToVisual(this);
                    var point = transform.TransformPoint(new Windows.Foundation.Point(0, 0));
                    _childPositionsCache[i] = point.Y;
                }
                catch
                {
                    _childPositionsCache[i] = i * 50;
                }
            }
        }

        public void ShowDropIndicator(int index)
        {
            if (_dropIndicator == null) return;

            bool isNewIndex = _dropIndex != index;
            _dropIndex = index;

            // Visibility and opacity are set only when the index changes, so repeated calls for
            // the same index only move the marker.
            if (isNewIndex)
            {
                _dropIndicator.Visibility = Visibility.Visible;
                _dropIndicator.Opacity = 1.0;
            }
            if (Children.Count > 0 && index >= 0 && index < Children.Count)
            {
                double pos = GetChildPosition(index);
                // The marker's top sits 4 px above the child's top, clamped at 0: a child at 120
                // gives 116, and the first child at 0 gives 0.
                _dropIndicator.Margin = new Thickness(8, Math.Max(0, pos - 4), 8, 4);
            }
            else if (index >= Children.Count)
            {
                // An index past the end gets a small fixed margin, while a negative index leaves
                // the margin as it was.
                _dropIndicator.Margin = new Thickness(8, 2, 8, 2);
            }
        }

        public void HideDropIndicator()
        {
            if (_dropIndicator == null) return;
            _dropIndicator.Visibility = Visibility.Collapsed;
            _dropIndicator.Opacity = 0;
            _dropIndex = -1;
        }

        public int GetDropIndex()
        {
            return _dropIndex;
        }

        public int CalculateInsertIndex(double yPosition)
        {
            if (Children.Count == 0) return 0;
            if (_childPositionsCache == null || _childPositionsCache.Length != Children.Count)
            {
                RebuildPositionCache();
            }
            // The indicator Border is itself a child, so it occupies an index in this scan.
            for (int i = 0; i < Children.Count; i++)
            {
                var child = Children[i];
                var childY = _childPositionsCache![i];
                var height = child.DesiredSize.Height > 0 ? child.DesiredSize.Height : child.ActualSize.Y;
                // Returns the first child whose vertical midpoint lies below the pointer: a child
                // at 0 with height 60 has midpoint 30, so y 20 gives 0 and y 40 moves on to the
                // next child.
                if (yPosition < childY + height / 2)
                {
                    return i;
                }
            }
            // A pointer below every midpoint yields the last index, not Children.Count.
            return Children.Count > 0 ? Children.Count - 1 : 0;
        }
    }
}
