namespace App.Taskbar
{
 /// <summary>Immutable taskbar fact read from the shell.</summary>
 public readonly record struct AppBarInfo(nint Handle,nint Monitor,uint Dpi,int Left,int Top,int Width,int Height,bool AutoHide,bool FullyVisible);
}
