using System;
using System.Collections.Generic;
using System.Linq;
namespace App.Taskbar
{
 /// <summary>Pure geometry policies shared by the taskbar overlay.</summary>
 public static class TaskbarGeometry{
 /// <summary>Returns whether the taskbar is valid and matches the confirmed snapshot.</summary>
 public static bool IsEquivalent(AppBarInfo current,AppBarInfo confirmed){return current.Handle!=IntPtr.Zero&&current.Monitor!=IntPtr.Zero&&current.Dpi>0u&&current.FullyVisible&&current.Handle==confirmed.Handle&&current.Monitor==confirmed.Monitor&&current.Dpi==confirmed.Dpi&&current.Left==confirmed.Left&&current.Width==confirmed.Width&&current.Height==confirmed.Height&&confirmed.Height>0&&(current.Top==confirmed.Top||(confirmed.AutoHide&&Math.Abs((long)current.Top-confirmed.Top)<=current.Height));}
 /// <summary>Clamps each interval into the given range and drops the empty ones.</summary>
 public static IReadOnlyList<(int,int)> ClampIntervals(
 IEnumerable<(int,int)> confirmed,int tolerance,int floor,int ceiling){int shift=Math.Min(0,tolerance);return confirmed.Select(r=>(Math.Max(floor,r.Item1),Math.Min(ceiling,r.Item2+shift)))
 .Where(r=>r.Item2>r.Item1).ToArray();}}
}
