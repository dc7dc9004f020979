using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.UI.Dispatching;
using Localization;
using EasyBluetooth.Services;
namespace App.Taskbar
{
 /// <summary>Watches native window events of the taskbar and reports them on the UI thread.</summary>
 internal sealed class ForegroundWatcher:IDisposable{
 private readonly DispatcherQueue dispatcher;
 private readonly Action<ReadReason> changed;
 private readonly NativeMethods.WinEventProc callback;
 private nint hook;
 private nint trackedWindow;
 private uint trackedProcessId;
 private bool disposed;
 private bool pending;
 private ReadReason latest;
 internal ForegroundWatcher(DispatcherQueue dispatcher,Action<ReadReason> changed){
 this.dispatcher=dispatcher;
 this.changed=changed;
 callback=new NativeMethods.WinEventProc(OnWinEvent);}
 /// <summary>Hooks the window events of the process that owns the given window.</summary>
 internal void TrackWindow(nint hwnd){
 NativeMethods.GetWindowThreadProcessId(hwnd,out uint processId);
 // The process id is read before the early return so that a reused handle owned by a different
 // process still triggers a rehook.
 if(disposed||(hwnd==trackedWindow&&processId==trackedProcessId)){return;}
 Unhook();
 trackedWindow=hwnd;
 trackedProcessId=processId;
 // The old hook is already removed here, so a zero handle or an unknown process leaves the watcher
 // idle until it is tracked again.
 if(hwnd==IntPtr.Zero||processId==0u){return;}
 // Covers events 0x8001 to 0x800B in the owning process only, out of context; the delegate is held
 // in a field so the collector cannot free it while the hook still calls it.
 hook=NativeMethods.SetWinEventHook(0x8001u,0x800Bu,IntPtr.Zero,callback,processId,0u,0u);
 if(hook==IntPtr.Zero){Logger.Warn(StringTable.aAi(),StringTable.aAJ(),StringTable.aAj(),33);}}
 /// <summary>Processes one native observation.</summary>
 private void OnWinEvent(nint eventHook,uint eventType,nint hwnd,int idObject,int idChild,uint threadId,uint time){
 // Only whole-window events from the current hook count; events from a hook that has since been
 // replaced are dropped.
 if(disposed||eventHook!=hook||idChild!=0||hwnd==IntPtr.Zero){return;}
 try{ReadReason reason;
 if(hwnd==trackedWindow){
 if(eventType==0x8004u){reason=ReadReason.B;}
 else if(idObject==0&&eventType==0x8001u){reason=ReadReason.B;}
 else if(idObject==0&&(eventType-0x8002u<=1u||eventType==0x800Bu)){
 reason=ReadReason.A;}
 else{return;}}
 else{
 // Child windows matter only for create, destroy, show or location change, and only when they are
 // still descendants of the tracked taskbar.
 if(idObject!=0||(eventType-0x8001u>2u&&eventType!=0x800Bu)||!NativeMethods.IsChild(trackedWindow,hwnd)){return;}
 StringBuilder sb=new StringBuilder(64);NativeMethods.GetClassNameW(hwnd,sb,sb.Capacity);var v=sb.ToString();
 // ReadReason values are ordered by severity; the cast maps a location change to 1 and the other
 // events to 2.
 if(v==StringTable.ZC()||v==StringTable.yr()||v==StringTable.yS()){reason=(ReadReason)(eventType==0x800Bu?1:2);}
 else if(sb.ToString()==StringTable.ZG()){
 reason=ReadReason.B;}
 else{return;}}
 // Coalesce burst events; the most severe one is kept while a callback is outstanding.
 if(!pending){latest=reason;}
 else if(reason>latest){
 latest=reason;}
 if(pending){return;}
 pending=true;
 // If the queue refuses the callback, pending is cleared so the next event can try again instead
 // of stalling forever.
 if(!dispatcher.TryEnqueue(new DispatcherQueueHandler(Flush))){pending=false;}
 }
 catch(Exception ex){Logger.Warn(StringTable.aAK()+ex.Message,StringTable.aAk(),StringTable.aAj(),69);}}
 /// <summary>Reads the taskbar geometry, monitor, DPI and visibility.</summary>
 internal static AppBarInfo? GetTaskbarInfo(){
 nint handle=NativeMethods.FindWindowW(StringTable.yz(),null);
 if(handle==IntPtr.Zero||!NativeMethods.GetWindowRect(handle,out NativeMethods.NativeRect rect)){return null;}
 // Flag 2 is MONITOR_DEFAULTTONEAREST, so a handle always yields some monitor, even when the
 // window sits off screen.
 nint monitor=NativeMethods.MonitorFromWindow(handle,2u);
 var bounds=new NativeMethods.MonitorInfo{Size=Marshal.SizeOf<NativeMethods.MonitorInfo>()};
 if(!NativeMethods.GetMonitorInfoW(monitor,ref bounds)){return null;}
 // The taskbar counts as fully visible only when its rectangle lies inside the monitor; an
 // auto-hidden bar that is slid off screen fails this test.
 bool fullyVisible=NativeMethods.IsWindowVisible(handle)&&rect.Left>=bounds.Monitor.Left&&rect.Right<=bounds.Monitor.Right&&rect.Top>=bounds.Monitor.Top&&rect.Bottom<=bounds.Monitor.Bottom;
 return new AppBarInfo(handle,monitor,NativeMethods.GetDpiForWindow(handle),rect.Left,rect.Top,rect.Width,rect.Height,NativeMethods.IsTaskbarAutoHide(),fullyVisible);}
 /// <summary>Removes any installed hook.</summary>
 private void Unhook(){if(hook!=IntPtr.Zero){NativeMethods.UnhookWinEvent(hook);}hook=IntPtr.Zero;}
 /// <summary>Stops native signals and drops any pending UI callback.</summary>
 public void Dispose(){disposed=true;Unhook();}
 /// <summary>Runs on the UI queue and publishes the latest observation.</summary>
 private void Flush(){pending=false;if(!disposed){changed(latest);}}}
}
