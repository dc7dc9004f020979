/*
 * Declares the user32, shell32, kernel32 and gdi32 entry points, constants and marshalled structs
 * that the taskbar overlay uses, plus a few helpers built on them. The helpers read the shell's
 * auto-hide state, read or replace a window's style with the call that matches the process
 * bitness, invalidate a screen rectangle of a window, and push a premultiplied 32-bit bitmap into
 * a layered window. ForegroundWatcher uses the event hook, window, monitor and rectangle calls to
 * build AppBarInfo snapshots and watch the taskbar process. The structs are passed by reference to
 * native code, so their field order and field sizes must stay as declared.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
namespace App.Taskbar
{
 /// <summary>Internal native shell, window and GDI contract for the taskbar overlay.</summary>
 internal static class NativeMethods{
 /// <summary>
 /// Plain style bits (popup, child, disabled) and extended style bits (layered, tool window,
 /// topmost) share one declaration. Only the plain bits belong in SetWindowStyle. The extended bits
 /// go in the exStyle argument of CreateWindowExW.
 /// </summary>
 internal const uint PopupStyle=0x80000000,ChildStyle=0x40000000,LayeredExStyle=0x80000,ToolWindowExStyle=0x80,DisabledStyle=0x8000000,TopMostExStyle=0x8;
 /// <summary>
 /// Native code keeps only a pointer to the callback, so the delegate passed here must stay
 /// referenced until UnhookWinEvent. ForegroundWatcher holds it in a field for that reason. With
 /// flags 0 the hook is out of context, and events arrive on the hooking thread, which must pump
 /// messages.
 /// </summary>
 [DllImport("user32.dll",EntryPoint="SetWinEventHook")]internal static extern nint SetWinEventHook(uint eventMin,uint eventMax,nint module,WinEventProc callback,uint processId,uint threadId,uint flags);
 [DllImport("user32.dll",EntryPoint="UnhookWinEvent")]internal static extern bool UnhookWinEvent(nint hook);
 [DllImport("user32.dll",EntryPoint="GetWindowThreadProcessId")]internal static extern uint GetWindowThreadProcessId(nint hwnd,out uint processId);
 [DllImport("user32.dll",EntryPoint="IsChild")]internal static extern bool IsChild(nint parent,nint hwnd);
 /// <summary>
 /// Private, and reached only through IsTaskbarAutoHide, which fills in the size field that the
 /// shell requires.
 /// </summary>
 [DllImport("shell32.dll",EntryPoint="SHAppBarMessage")]private static extern nuint SHAppBarMessage(uint message,ref AppBarData data);
 [DllImport("user32.dll",EntryPoint="RegisterClassW",CharSet=CharSet.Unicode,SetLastError=true)]internal static extern ushort RegisterClassW(ref WindowClass windowClass);
 [DllImport("kernel32.dll",EntryPoint="GetModuleHandleW",CharSet=CharSet.Unicode)]internal static extern nint GetModuleHandleW(string moduleName);
 [DllImport("user32.dll",EntryPoint="CreateWindowExW",CharSet=CharSet.Unicode,SetLastError=true)]internal static extern nint CreateWindowExW(uint exStyle,string className,string windowName,uint style,int x,int y,int width,int height,nint parent,nint menu,nint instance,nint param);
 [DllImport("user32.dll",EntryPoint="DefWindowProcW")]internal static extern nint DefWindowProcW(nint hwnd,uint message,nint wParam,nint lParam);
 [DllImport("user32.dll",EntryPoint="FindWindowW",CharSet=CharSet.Unicode)]internal static extern nint FindWindowW(string className,string title);
 [DllImport("user32.dll",EntryPoint="FindWindowExW",CharSet=CharSet.Unicode)]internal static extern nint FindWindowExW(nint parent,nint childAfter,string className,string title);
 [DllImport("user32.dll",EntryPoint="GetWindowRect")]internal static extern bool GetWindowRect(nint hwnd,out NativeRect rect);
 [DllImport("user32.dll",EntryPoint="IsWindow")]internal static extern bool IsWindow(nint hwnd);
 [DllImport("user32.dll",EntryPoint="IsWindowVisible")]internal static extern bool IsWindowVisible(nint hwnd);
 [DllImport("user32.dll",EntryPoint="GetParent")]internal static extern nint GetParent(nint hwnd);
 [DllImport("user32.dll",EntryPoint="GetWindow")]internal static extern nint GetWindow(nint hwnd,uint command);
 [DllImport("user32.dll",EntryPoint="GetClassNameW",CharSet=CharSet.Unicode)]internal static extern int GetClassNameW(nint hwnd,StringBuilder className,int maxCount);
 [DllImport("user32.dll",EntryPoint="SetParent",SetLastError=true)]internal static extern nint SetParent(nint child,nint parent);
 /// <summary>
 /// The Ptr variants are exported only by 64-bit user32. They stay private, and HasVisibleStyle and
 /// SetWindowStyle pick between them and the 32-bit calls at run time by IntPtr.Size.
 /// </summary>
 [DllImport("user32.dll",EntryPoint="SetWindowLongPtrW",SetLastError=true)]private static extern nint SetWindowLongPtrW(nint hwnd,int index,nint value);
 [DllImport("user32.dll",EntryPoint="SetWindowLongW",SetLastError=true)]private static extern int SetWindowLongW(nint hwnd,int index,int value);
 [DllImport("user32.dll",EntryPoint="GetWindowLongPtrW")]private static extern nint GetWindowLongPtrW(nint hwnd,int index);
 [DllImport("user32.dll",EntryPoint="GetWindowLongW")]private static extern int GetWindowLongW(nint hwnd,int index);
 [DllImport("user32.dll",EntryPoint="DestroyWindow")]internal static extern bool DestroyWindow(nint hwnd);
 [DllImport("user32.dll",EntryPoint="ShowWindow")]internal static extern bool ShowWindow(nint hwnd,int command);
 [DllImport("user32.dll",EntryPoint="GetDpiForWindow")]internal static extern uint GetDpiForWindow(nint hwnd);
 [DllImport("user32.dll",EntryPoint="GetWindowDpiAwarenessContext")]internal static extern nint GetWindowDpiAwarenessContext(nint hwnd);
 [DllImport("user32.dll",EntryPoint="SetThreadDpiAwarenessContext")]internal static extern nint SetThreadDpiAwarenessContext(nint context);
 [DllImport("user32.dll",EntryPoint="LoadCursorW")]internal static extern nint LoadCursorW(nint instance,nint cursorName);
 [DllImport("user32.dll",EntryPoint="ScreenToClient")]internal static extern bool ScreenToClient(nint hwnd,ref NativePoint point);
 [DllImport("user32.dll",EntryPoint="RedrawWindow")]private static extern bool RedrawWindow(nint hwnd,ref NativeRect rect,nint region,uint flags);
 [DllImport("user32.dll",EntryPoint="GetCursorPos")]internal static extern bool GetCursorPos(out NativePoint point);
 [DllImport("user32.dll",EntryPoint="SetCapture")]internal static extern nint SetCapture(nint hwnd);
 [DllImport("user32.dll",EntryPoint="GetCapture")]internal static extern nint GetCapture();
 [DllImport("user32.dll",EntryPoint="ReleaseCapture")]internal static extern bool ReleaseCapture();
 [DllImport("user32.dll",EntryPoint="GetSystemMetricsForDpi")]internal static extern int GetSystemMetricsForDpi(int index,uint dpi);
 [DllImport("user32.dll",EntryPoint="GetAsyncKeyState")]internal static extern short GetAsyncKeyState(int key);
 [DllImport("user32.dll",EntryPoint="GetForegroundWindow")]internal static extern nint GetForegroundWindow();
 [DllImport("user32.dll",EntryPoint="SetTimer")]internal static extern nint SetTimer(nint hwnd,nuint id,uint elapse,nint timerProc);
 [DllImport("user32.dll",EntryPoint="KillTimer")]internal static extern bool KillTimer(nint hwnd,nuint id);
 [DllImport("user32.dll",EntryPoint="SetWindowPos")]internal static extern bool SetWindowPos(nint hwnd,nint insertAfter,int x,int y,int width,int height,uint flags);
 [DllImport("user32.dll",EntryPoint="MonitorFromWindow")]internal static extern nint MonitorFromWindow(nint hwnd,uint flags);
 [DllImport("user32.dll",EntryPoint="GetMonitorInfoW",CharSet=CharSet.Unicode)]internal static extern bool GetMonitorInfoW(nint monitor,ref MonitorInfo info);
 [DllImport("gdi32.dll",EntryPoint="CreateCompatibleDC")]internal static extern nint CreateCompatibleDC(nint hdc);
 [DllImport("gdi32.dll",EntryPoint="CreateDIBSection")]internal static extern nint CreateDIBSection(nint hdc,ref BitmapInfoHeader header,uint usage,out nint bits,nint section,uint offset);
 [DllImport("gdi32.dll",EntryPoint="SelectObject")]internal static extern nint SelectObject(nint hdc,nint gdiObject);
 [DllImport("gdi32.dll",EntryPoint="DeleteObject")]internal static extern bool DeleteObject(nint gdiObject);
 [DllImport("gdi32.dll",EntryPoint="DeleteDC")]internal static extern bool DeleteDC(nint hdc);
 [DllImport("user32.dll",EntryPoint="UpdateLayeredWindow",SetLastError=true)]internal static extern bool UpdateLayeredWindow(nint hwnd,nint screenDc,ref NativePoint destination,ref NativeSize size,nint sourceDc,ref NativePoint source,uint colorKey,ref BlendFunction blend,uint flags);
 /// <summary>Returns whether the shell reports the taskbar as auto-hiding.</summary>
 internal static bool IsTaskbarAutoHide(){
 // The shell rejects the message unless Size holds the marshalled size of the struct.
 AppBarData data=new AppBarData{Size=(uint)Marshal.SizeOf<AppBarData>()};
 // Message 4 asks for the appbar state. Bit 1 of the returned value is the auto-hide flag, and the
 // always-on-top bit is masked off.
 return (SHAppBarMessage(4u,ref data).ToUInt64()&1ul)!=0ul;}
 /// <summary>Returns whether the window style carries the visible flag.</summary>
 internal static bool HasVisibleStyle(nint hwnd){
 // Index -16 reads the style, and 0x10000000 is the visible bit. Only the window's own stored
 // style is tested, so a child can report true while its parent is hidden, unlike IsWindowVisible.
 return ((IntPtr.Size==8?GetWindowLongPtrW(hwnd,-16).ToInt64():GetWindowLongW(hwnd,-16))&0x10000000L)!=0L;}
 /// <summary>Replaces the window style.</summary>
 internal static void SetWindowStyle(nint hwnd,uint style){
 // On 64-bit the uint widens to long without sign extension, so 0x80000000 stays positive. On
 // 32-bit the unchecked cast to int keeps the same bits.
 if(IntPtr.Size==8){SetWindowLongPtrW(hwnd,-16,new IntPtr((long)style));return;}
 SetWindowLongW(hwnd,-16,(int)style);}
 /// <summary>Redraws a screen rectangle of the window.</summary>
 internal static void RedrawRectangle(nint hwnd,Rectangle rect){
 // Null handles, empty rectangles and destroyed windows are ignored silently.
 if(hwnd==IntPtr.Zero||rect.IsEmpty||!IsWindow(hwnd))return;
 NativePoint topLeft=new NativePoint(rect.Left,rect.Top);NativePoint bottomRight=new NativePoint(rect.Right,rect.Bottom);
 // RedrawWindow takes client coordinates. For example, with the client origin at screen
 // (500,1040), the screen rectangle (510,1050)-(560,1080) becomes (10,10)-(60,40). If either
 // conversion fails, nothing is redrawn.
 if(!ScreenToClient(hwnd,ref topLeft)||!ScreenToClient(hwnd,ref bottomRight))return;
 NativeRect client=new NativeRect{Left=topLeft.X,Top=topLeft.Y,Right=bottomRight.X,Bottom=bottomRight.Y};
 // Flags 133 combine invalidate, erase and all-children. The area is queued for repaint with its
 // background and child windows, not painted immediately.
 RedrawWindow(hwnd,ref client,IntPtr.Zero,133u);}
 /// <summary>Commits one premultiplied 32-bit frame at the given screen coordinates.</summary>
 internal static bool UpdateLayeredBitmap(nint hwnd,Bitmap bitmap,int x,int y){
 // Handles start at zero so that the finally block releases only what was actually created.
 nint memory=CreateCompatibleDC(IntPtr.Zero);nint section=IntPtr.Zero;nint previous=IntPtr.Zero;
 try{
 // A negative height makes the DIB top-down, so row 0 of the bitmap maps to row 0 of the section
 // and rows can be copied in order.
 BitmapInfoHeader header=new BitmapInfoHeader{Size=40u,Width3=bitmap.Width,Height3=-bitmap.Height,Planes=1,BitCount=32};
 section=CreateDIBSection(memory,ref header,0u,out nint bits,IntPtr.Zero,0u);
 if(memory==IntPtr.Zero||section==IntPtr.Zero)return false;
 previous=SelectObject(memory,section);
 // Locking as 32bppPArgb makes GDI+ return premultiplied pixels even when the bitmap is stored in
 // another format, and the alpha blend below expects premultiplied pixels.
 BitmapData data=bitmap.LockBits(new Rectangle(0,0,bitmap.Width,bitmap.Height),ImageLockMode.ReadOnly,PixelFormat.Format32bppPArgb);
 // Rows are copied one at a time because the locked stride may include padding, while 32-bit DIB
 // rows are exactly Width*4 bytes. A 100x20 bitmap copies 20 rows of 400 bytes, with row n landing
 // at bits+n*400.
 try{byte[] buffer=new byte[bitmap.Width*4];for(int row=0;row<bitmap.Height;row++)
 {Marshal.Copy(data.Scan0+row*data.Stride,buffer,0,buffer.Length);Marshal.Copy(buffer,0,bits+row*buffer.Length,buffer.Length);}}finally{bitmap.UnlockBits(data);}
 // Constant alpha 255 leaves per-pixel alpha unchanged, and AlphaFormat 1 declares the source as
 // premultiplied.
 NativePoint destination=new NativePoint(x,y);NativePoint origin=default;NativeSize size=new NativeSize(bitmap.Width,bitmap.Height);BlendFunction blend=new BlendFunction{SourceConstantAlpha=255,AlphaFormat=1};
 // Flag 2 selects per-pixel alpha blending. Source origin (0,0) and the full size place the whole
 // section at (x,y) in screen coordinates. Returns false when the native update fails.
 return UpdateLayeredWindow(hwnd,IntPtr.Zero,ref destination,ref size,memory,ref origin,0u,ref blend,2u);}
 finally{
 // The section is selected back out before it is deleted, because GDI does not delete a bitmap
 // that is still selected into a DC. The DC is released last.
 if(previous!=IntPtr.Zero)SelectObject(memory,previous);
 if(section!=IntPtr.Zero)DeleteObject(section);
 if(memory!=IntPtr.Zero)DeleteDC(memory);}}
 internal struct NativePoint{public int X;public int Y;public NativePoint(int x,int y){X=x;Y=y;}}
 /// <summary>
 /// Only the order and int size of the fields matter to UpdateLayeredWindow.
 /// </summary>
 internal struct NativeSize{public int Width2;public int Height2;public NativeSize(int width,int height){Width2=width;Height2=height;}}
 internal struct NativeRect{
 public int Left;public int Top;public int Right;public int Bottom;
 public int Width=>Right-Left;
 public int Height=>Bottom-Top;
 /// <summary>
 /// The right and bottom edges are exclusive. With Left 0 and Right 10, x 9 is inside and x 10 is
 /// not.
 /// </summary>
 public bool Contains(NativePoint point)=>point.X>=Left&&point.X<Right&&point.Y>=Top&&point.Y<Bottom;}
 internal delegate void WinEventProc(nint hook,uint eventType,nint hwnd,int idObject,int idChild,uint threadId,uint time);
 /// <summary>
 /// As with WinEventProc, a WndProc stored in a WindowClass must stay referenced for as long as the
 /// class has windows.
 /// </summary>
 internal delegate nint WndProc(nint hwnd,uint message,nint wParam,nint lParam);
 internal struct BitmapInfoHeader{
 public uint Size;public int Width3;public int Height3;public ushort Planes;public ushort BitCount;public uint Compression;public uint ImageSize;public int XPelsPerMeter;public int YPelsPerMeter;public uint ColorsUsed;public uint ColorsImportant;public uint Reserved;}
 internal struct AppBarData{
 /// <summary>
 /// Mirrors the shell's appbar message block, and Size must be set before each SHAppBarMessage
 /// call.
 /// </summary>
 public uint Size;public nint Hwnd;public uint CallbackMessage;public uint Edge;public NativeRect Rect;public nint LParam;}
 /// <summary>
 /// The Unicode charset marshals MenuName and ClassName as wide strings, matching RegisterClassW.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
 internal struct WindowClass{
 public uint Style;public NativeMethods.WndProc WndProc;public int ClsExtra;public int WndExtra;public nint Instance;public nint Icon;public nint Cursor;public nint Background;public string MenuName;public string ClassName;}
 /// <summary>
 /// Pack 1 keeps the four blend bytes contiguous, in the order the native call reads them.
 /// </summary>
 [StructLayout(LayoutKind.Sequential,Pack=1)]
 internal struct BlendFunction{public byte BlendOp;public byte BlendFlags;public byte SourceConstantAlpha;public byte AlphaFormat;}
 /// <summary>
 /// GetMonitorInfoW needs Size set beforehand. Monitor holds the full bounds that GetTaskbarInfo
 /// compares the taskbar rectangle against, and WorkArea excludes appbars.
 /// </summary>
 internal struct MonitorInfo{public int Size;public NativeRect Monitor;public NativeRect WorkArea;public uint Flags;}}
}
