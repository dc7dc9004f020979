namespace App.Taskbar
{
 /// <summary>Revision-gated layout tracker owned by one control path.</summary>
 public sealed class LayoutTracker{
 /// <summary>Gets whether the latest revision still needs a layout pass.</summary>
 public bool NeedsLayout{get;private set;}=true;
 /// <summary>Gets the current revision owned by this tracker.</summary>
 public int Revision{get;private set;}
 /// <summary>Advances the revision and requests a new layout.</summary>
 public void Invalidate(){Revision++;NeedsLayout=true;}
 /// <summary>Marks the layout applied if it matches the current revision.</summary>
 public bool TryValidate(int revision){if(revision!=Revision)return false;NeedsLayout=false;return true;}}
}
