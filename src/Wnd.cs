/*
 * Wraps a native top-level window handle and reads or changes that window's state through User32
 * calls made via P/Invoke. GetWnds fills a shared static list through the EnumWindows callback,
 * and each entry is a Wnd holding only its handle. Every property asks the window for its current
 * state on each access, with no caching. Most setters read the current state first and call the
 * native function only when it differs. The private structs and enums give the native layouts and
 * constants that these calls need.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Text;
using System.Drawing.Imaging;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Converters;
using System.Windows.Automation;

using Windows = System.Windows;



//******************************************************************************************************

#pragma warning disable 649

class Wnd {
	/// <summary>
	/// Shared by every call to GetWnds: that method clears it, refills it and returns the same
	/// instance, so a list a caller has kept is emptied and refilled by the next call.
	/// </summary>
	private static List<Wnd> lstw = new List<Wnd>();
	/// <summary>
	/// The EnumWindows callback, invoked once per top-level window; returning true asks the
	/// enumeration to continue to the next window.
	/// </summary>
	private static bool CB(IntPtr hdl, IntPtr param) {
		lstw.Add(new Wnd(hdl));
		return true;
	}
	private delegate bool EnumWindowsProc(IntPtr hdl, IntPtr param);
	/// <summary>
	/// Runs synchronously: EnumWindows has called CB for every window before it returns, so the
	/// list is complete here. A zero return means the enumeration failed and throws instead of
	/// returning a partial list.
	/// </summary>
	public static List<Wnd> GetWnds() {
		lstw.Clear();
		if(EnumWindows(new EnumWindowsProc(CB), IntPtr.Zero)==0){
			throw new System.Exception("枚举顶级窗口失败。");
		}
		return lstw;
	}
	[DllImport("User32.dll",EntryPoint="GetWindowText",CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hdl,System.Text.StringBuilder text,int maxlen);
	[DllImport("User32.dll",EntryPoint="SetWindowText",CharSet = CharSet.Unicode)] private static extern int SetWindowText(IntPtr hdl,String newtit);
	[DllImport("User32.dll",EntryPoint="RealGetWindowClass",CharSet = CharSet.Unicode)] private static extern uint RealGetWindowClass(IntPtr hdl,System.Text.StringBuilder clsname,uint namelen);
	[DllImport("User32.dll",EntryPoint="GetWindowThreadProcessId")] private static extern int GetWindowThreadProcessId(IntPtr hdl,out int proid);
	[DllImport("User32.dll",EntryPoint="GetWindowRect")] private static extern int GetWindowRect(IntPtr hdl,out Rect R);
	[DllImport("User32.dll",EntryPoint="MoveWindow")] private static extern int MoveWindow(IntPtr hdl,int X,int Y,int width,int height,Boolean repaint);
	
	[DllImport("User32.dll",EntryPoint="ShowWindow")] private static extern int ShowWindow(IntPtr hdl, showflag sf);
	[DllImport("User32.dll",EntryPoint="IsWindowVisible")] private static extern int IsWindowVisible(IntPtr hdl);
	[DllImport("User32.dll",EntryPoint="IsZoomed")] private static extern int IsZoomed(IntPtr hdl);
	[DllImport("User32.dll",EntryPoint="IsIconic")] private static extern int IsIconic(IntPtr hdl);
	[DllImport("User32.dll",EntryPoint="IsWindowEnabled")] private static extern int IsWindowEnabled(IntPtr hdl);
	[DllImport("User32.dll",EntryPoint="EnableWindow")] private static extern int EnableWindow(IntPtr hdl,Boolean enable);
	
	[DllImport("User32.dll",EntryPoint="GetWindowInfo")] private static extern int GetWindowInfo(IntPtr hdl,ref WindowInfo wndinfo);
	[DllImport("User32.dll",EntryPoint="SetWindowPos")] private static extern int SetWindowPos(IntPtr hdl, IntPtr prehdl,int x,int y,int width,int height,SetWndPosOptions flag);
	[DllImport("User32.dll",EntryPoint="GetLayeredWindowAttributes")] private static extern int GetLayeredWindowAttributes(IntPtr hdl, out UInt32 colorkey, out Byte opacity, out LayeringOptions flg);
	[DllImport("User32.dll",EntryPoint="SetLayeredWindowAttributes")] private static extern int SetLayeredWindowAttributes(IntPtr hdl,UInt32 colorkey,Byte opacity, LayeringOptions flg);
	[DllImport("User32.dll",EntryPoint="SetWindowLongPtr",SetLastError=true)] private static extern IntPtr SetWindowLongPtr(IntPtr hdl, SetTargets setoption, IntPtr newvalue);
	// 32-bit user32 has no SetWindowLongPtr entry point.
	[DllImport("User32.dll",EntryPoint="SetWindowLong",SetLastError=true)] private static extern IntPtr SetWindowLong(IntPtr hdl, SetTargets setoption, IntPtr newvalue);
	
	[DllImport("User32.dll",EntryPoint="SendNotifyMessage")] private static extern int SendNotifyMessage(IntPtr h, UInt32 msg, IntPtr w, IntPtr l);
	[DllImport("User32.dll",EntryPoint="IsWindow")] private static extern int IsWindow(IntPtr hdl);

	[DllImport("User32.dll",EntryPoint="EnumWindows")] private static extern int EnumWindows(EnumWindowsProc callback, IntPtr param);

	
	//************************************************************************
	public readonly IntPtr Handle;
	/// <summary>
	/// Only stores the handle and never checks it; a handle that is no longer a window shows up
	/// later as empty or zero property values (see Exist).
	/// </summary>
	public Wnd(IntPtr hdl) { this.Handle = hdl; }
	public override String ToString() { return Title; }
	/// <summary>
	/// Two Wnd objects are equal when they hold the same handle, and GetHashCode uses that same
	/// handle, so Wnd works as a key in sets and dictionaries.
	/// </summary>
	public override Boolean Equals(object obj) {
		Wnd isw = obj as Wnd;
		if(isw==null) return false;
		return this.Handle.Equals(isw.Handle);
	}
	public override int GetHashCode () { return Handle.GetHashCode(); }

	public IntPtr h { get { return Handle; } }
	public String Title {
		get {
			// The capacity set here is the maxlen passed to GetWindowText, so the buffer size and
			// the limit given to the API stay the same.
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Capacity = 128;
			// A zero return covers both an empty title and a failed call, and both give an empty
			// string.
			if(GetWindowText(Handle, sb, sb.Capacity)==0) return String.Empty;
			return sb.ToString();
		}
		set { SetWindowText(Handle,value); }
	}
	public String ClassName {
		get {
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Capacity = 128;
			// RealGetWindowClass reports zero on failure, which gives an empty class name.
			if(RealGetWindowClass(Handle, sb, (uint)sb.Capacity)==0) return String.Empty;
			return sb.ToString();
		}
	}
	/// <summary>
	/// GetWindowThreadProcessId returns the creating thread's id, while the process id comes back
	/// through the out parameter and is ignored here.
	/// </summary>
	public Int32 ThreadID {
		get { try {
			Int32 pid;
			 return GetWindowThreadProcessId(Handle,out pid);
		} catch { return 0; } }
	}
	public Int32 ProcessID {
		get { try {
			Int32 pid;
			GetWindowThreadProcessId(Handle,out pid); return pid;
		} catch { return 0; } }
	}
	/// <summary>
	/// Opening another process's main module can throw, for example when access is refused. Any
	/// exception, including one for a window whose process cannot be found, returns an empty
	/// string.
	/// </summary>
	public String ModuleFileName {
		get { try {
			using(System.Diagnostics.Process p = System.Diagnostics.Process.GetProcessById(this.ProcessID))
			return p.MainModule.FileName;
		} catch { return String.Empty; } }
	}
	public Int32 Left {
		// GetWindowRect gives screen coordinates. A failed call makes this and the three getters
		// below return 0.
		get { Rect r; if (GetWindowRect(Handle,out r)!=0) return r.left; return 0; }
		// Each setter re-reads the other three values, each with its own GetWindowRect call, so
		// only one edge or size changes. For example, setting Width to 500 keeps Left and Top and
		// changes only the right edge.
		set { MoveWindow(Handle,value,Top,Width,Height,true); }
	}
	public Int32 Top {
		get { Rect r; if (GetWindowRect(Handle,out r)!=0) return r.top; return 0; }
		set { MoveWindow(Handle,Left,value,Width,Height,true); }
	}
	public Int32 Width {
		get { Rect r; if (GetWindowRect(Handle,out r)!=0) return r.right-r.left; return 0; }
		set { MoveWindow(Handle,Left,Top,value, Height,true ); }
	}
	public Int32 Height {
		get { Rect r; if (GetWindowRect(Handle,out r)!=0) return r.bottom-r.top; return 0; }
		set { MoveWindow(Handle,Left,Top,Width,value,true); }
	}
	public Boolean Visible {
		get { if(IsWindowVisible(Handle)==0) return false; return true; }
		set {
			// SW_SHOWNA shows the window without activating it, so focus stays where it was.
			if(value && !Visible) ShowWindow(Handle,showflag.SW_SHOWNA);
			if(!value && Visible) ShowWindow(Handle,showflag.SW_HIDE);
		}
	}
	public enum WndShowStat { Max, Min, Norm }
	public WndShowStat ShowStatus {
		get {
			// IsZoomed is tested before IsIconic, so Max wins if both report true. Norm means
			// neither does.
			if(IsZoomed(Handle)!=0) return WndShowStat.Max;
			if(IsIconic(Handle)!=0) return WndShowStat.Min;
			return WndShowStat.Norm;
		}
		set {
			switch(value) {
				case WndShowStat.Max: if(ShowStatus!=WndShowStat.Max) ShowWindow(Handle,showflag.SW_MAXIMIZE); break;
				// SW_SHOWMINNOACTIVE minimizes without activating another window.
				case WndShowStat.Min: if(ShowStatus!=WndShowStat.Min) ShowWindow(Handle,showflag.SW_SHOWMINNOACTIVE); break;
				// SW_RESTORE brings the window back from maximized or minimized.
				case WndShowStat.Norm: if(ShowStatus!=WndShowStat.Norm) ShowWindow(Handle,showflag.SW_RESTORE); break;
			}
		}
	}
	/// <summary>
	/// IsWindowEnabled gives nonzero for an enabled window, and this getter maps that to true.
	/// </summary>
	public Boolean Enable {
		get {
			 if(IsWindowEnabled(Handle)==0) return false;
			 else return true;
		}
		set {
			if(value && !Enable) EnableWindow(Handle,true);
			if(!value && Enable) EnableWindow(Handle,false);
		}
	}
	public Boolean TopMost {
		get {
			WindowInfo wi = new WindowInfo();
			// GetWindowInfo needs the structure size in its first field, so strusize must be set
			// before the call.
			wi.strusize = (UInt32)Marshal.SizeOf(wi);
			if(GetWindowInfo(Handle,ref wi)==0) return false;
			if(wi.exstyle.HasFlag(WindowsExtendedStyle.WS_EX_TOPMOST)) return true;
			return false;
		}
		set {
			// HWND_TOPMOST (-1) and HWND_NOTOPMOST (-2) are passed as handle values. SWP_NOMOVE
			// and SWP_NOSIZE make SetWindowPos ignore the position and size arguments, so only the
			// z-order changes.
			if(value && !TopMost) SetWindowPos(Handle,new IntPtr((int)zorderoptions.HWND_TOPMOST),Left,Top,Width,Height,
				SetWndPosOptions.SWP_NOACTIVATE| SetWndPosOptions.SWP_NOMOVE| SetWndPosOptions.SWP_NOSIZE| SetWndPosOptions.SWP_SHOWWINDOW);
			if(!value && TopMost) SetWindowPos(Handle,new IntPtr((int)zorderoptions.HWND_NOTOPMOST),Left,Top,Width,Height,
				SetWndPosOptions.SWP_NOACTIVATE| SetWndPosOptions.SWP_NOMOVE| SetWndPosOptions.SWP_NOSIZE| SetWndPosOptions.SWP_SHOWWINDOW);
		}
	}
	/// <summary>
	/// Uses a scale of 0 to 100, where 0 is opaque and 100 is fully transparent. A window without
	/// WS_EX_LAYERED, or one whose attributes cannot be read, reports 0.
	/// </summary>
	public Int32 Transparency {
		get {
			WindowInfo wi = new WindowInfo();
			wi.strusize = (UInt32)Marshal.SizeOf(wi);
			if(GetWindowInfo(Handle,ref wi)==0) return 0;
			if(!wi.exstyle.HasFlag(WindowsExtendedStyle.WS_EX_LAYERED)) return 0;
			UInt32 cr; Byte op; LayeringOptions lo;
			if(GetLayeredWindowAttributes(Handle,out cr,out op,out lo)==0) return 0;
			// Turns the 0 to 255 alpha into a percentage using integer arithmetic. For example,
			// alpha 153 gives 100 - 15300/255 = 100 - 60 = 40, and alpha 255 gives 0.
			return 100-op*100/255;
		}
		set {
			WindowInfo wi = new WindowInfo();
			wi.strusize = (UInt32)Marshal.SizeOf(wi);
			if(GetWindowInfo(Handle,ref wi)==0) return;
			// SetLayeredWindowAttributes only works on a window that has WS_EX_LAYERED, so the bit
			// is added to the style that is written back below.
			if(!wi.exstyle.HasFlag(WindowsExtendedStyle.WS_EX_LAYERED)) wi.exstyle = wi.exstyle | WindowsExtendedStyle.WS_EX_LAYERED;
			// A zero return with an error set stops here so the alpha is never applied to a window
			// whose style could not be written; zero alone is an old style of zero.
			IntPtr newstyle = new IntPtr((Int32)wi.exstyle);
			// The pointer-sized entry point is used in a 64-bit process, and SetWindowLong
			// otherwise.
			if((IntPtr.Size==8 ? SetWindowLongPtr(Handle,SetTargets.GWL_EXSTYLE,newstyle) : SetWindowLong(Handle,SetTargets.GWL_EXSTYLE,newstyle))==IntPtr.Zero && Marshal.GetLastWin32Error()!=0) return;
			// The reverse of the getter's mapping: value 40 gives 255 - 10200/100 = 255 - 102 =
			// 153, and the getter turns 153 back into 40. Expects a value from 0 to 100.
			SetLayeredWindowAttributes(Handle,0,(Byte)(255-255*value/100),LayeringOptions.LWA_ALPHA);
		}
	}
	public Windows.Media.Imaging.BitmapImage Logo {
		get { try { 
			// Any failure along the way, such as an empty ModuleFileName, lands in the catch and
			// returns null.
			System.Drawing.Icon ic = System.Drawing.Icon.ExtractAssociatedIcon(this.ModuleFileName);
			if(ic==null) return null;
			MemoryStream ms = new MemoryStream();
			// The icon is turned into PNG bytes in memory so that the imaging classes can decode
			// it from the stream.
			using(ic) using(System.Drawing.Bitmap bmp = ic.ToBitmap()) bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
			ms.Position = 0;
			var bmpi = new System.Windows.Media.Imaging.BitmapImage();
			// OnLoad makes EndInit decode the whole stream at once, so the image no longer depends
			// on the stream after it returns.
			bmpi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
			bmpi.BeginInit();
			bmpi.StreamSource = ms;
			bmpi.EndInit();
			return bmpi;
			} catch { return null;
		} }
	}
	public void Close() {
		// WM_CLOSE
		SendNotifyMessage(this.Handle,0x0010,IntPtr.Zero,IntPtr.Zero);
	}
	/// <summary>
	/// IsWindow reports whether the handle still names a window, which lets callers spot stale
	/// entries from an earlier GetWnds.
	/// </summary>
	public Boolean Exist {
		get {
			if(IsWindow(Handle)==0) return false;
			return true;
		}
	}

	// 显示/隐藏状态参数
	private enum showflag : int { SW_HIDE = 0, SW_SHOWNA = 8, SW_MAXIMIZE = 3, SW_SHOWMINNOACTIVE = 7, SW_RESTORE = 9, SW_SHOWDEFAULT = 10, }

	// 窗口Z序参数
	private enum zorderoptions : int { HWND_BOTTOM = 1, HWND_NOTOPMOST = -2, HWND_TOP = 0, HWND_TOPMOST = -1, }

	// 窗口查询信息
	private struct WindowInfo {
		 /// <summary>
		 /// The fields follow the native window-info layout in order, because GetWindowInfo fills
		 /// them by position. Reordering them corrupts exstyle and TopMost.
		 /// </summary>
		 public UInt32 strusize;		//结构大小
		 public Rect recWindow;		//窗口区域
		 public Rect recClient;		//客户区域
		 public UInt32 style;		//窗口样式
		 public WindowsExtendedStyle exstyle;			//扩展样式（窗口扩展样式查询表WindowsExtendedStyle
		 public UInt32 actvived;		//窗口激活状态
		 public UInt32 borderwidth;	//边框宽度
		 public UInt32 borderheight;	//边框高度
		 public UInt16 atomtype;		//扩展类型
		 public UInt16 wver;
	}
	// 窗口扩展样式查询表。（用if(!(value.exstyle&WindowsExtendedStyle.xxx==WindowsExtendedStyle.xxx))==0）来判断某样式是否存在
	[Flags]
	private enum WindowsExtendedStyle : uint {
		/// <summary>
		/// Because of [Flags], HasFlag on the zero-valued members below (WS_EX_LEFT,
		/// WS_EX_LTRREADING, WS_EX_RIGHTSCROLLBAR) is always true. Only the nonzero flags can be
		/// tested.
		/// </summary>
		WS_EX_ACCEPTFILES       = 0x00000010,
		WS_EX_APPWINDOW         = 0x00040000,
		WS_EX_CLIENTEDGE        = 0x00000200,
		WS_EX_COMPOSITED        = 0x02000000,
		WS_EX_CONTEXTHELP       = 0x00000400,
		WS_EX_CONTROLPARENT     = 0x00010000,
		WS_EX_DLGMODALFRAME     = 0x00000001,
		WS_EX_LAYERED           = 0x00080000,
		WS_EX_LAYOUTRTL         = 0x00400000,
		WS_EX_LEFT              = 0x00000000,
		WS_EX_LEFTSCROLLBAR     = 0x00004000,
		WS_EX_LTRREADING        = 0x00000000,
		WS_EX_MDICHILD          = 0x00000040,
		WS_EX_NOACTIVATE        = 0x08000000,
		WS_EX_NOINHERITLAYOUT   = 0x00100000,
		WS_EX_NOPARENTNOTIFY    = 0x00000004,
		WS_EX_NOREDIRECTIONBITMAP=0x00200000,
		WS_EX_OVERLAPPEDWINDOW  = (WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE),
		WS_EX_PALETTEWINDOW     = (WS_EX_WINDOWEDGE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST),
		WS_EX_RIGHT             = 0x00001000,
		WS_EX_RIGHTSCROLLBAR    = 0x00000000,
		WS_EX_RTLREADING        = 0x00002000,
		WS_EX_STATICEDGE        = 0x00020000,
		WS_EX_TOOLWINDOW        = 0x00000080,
		WS_EX_TOPMOST           = 0x00000008,
		WS_EX_TRANSPARENT       = 0x00000020,
		WS_EX_WINDOWEDGE        = 0x00000100	,
	}
	//取出/取入 窗口的属性
	private enum SetTargets : int {
		/// <summary>
		/// These are the negative indexes that SetWindowLong and SetWindowLongPtr take to choose
		/// which window value to write.
		/// </summary>
		GWL_EXSTYLE = (-20),
		GWLP_HINSTANCE = (-6),
		GWLP_ID = (-12),
		GWL_STYLE = (-16),
		GWLP_USERDATA = (-21),
		GWLP_WNDPROC = (-4),
	}
	private struct Rect {
		/// <summary>
		/// The fields follow the native rectangle order of left, top, right and bottom. Width and
		/// Height are derived from this as right minus left and bottom minus top.
		/// </summary>
		public int left, top, right, bottom;
	}

	// 透明度算法参数
	[Flags]
	private enum LayeringOptions : uint { LWA_ALPHA = 0x00000002, LWA_COLORKEY = 0x00000001, }

	// 窗口Z序算法参数低32位
	[Flags]
	private enum SetWndPosOptions : int {
		 /// <summary>
		 /// Some members share a value: SWP_DRAWFRAME and SWP_FRAMECHANGED are both 0x0020, and
		 /// SWP_NOOWNERZORDER and SWP_NOREPOSITION are both 0x0200, so they name the same bit.
		 /// </summary>
		 SWP_ASYNCWINDOWPOS      = 0x4000,
		 SWP_DEFERERASE          = 0x2000,
		 SWP_DRAWFRAME           = 0x0020,
		 SWP_FRAMECHANGED        = 0x0020,
		 SWP_HIDEWINDOW          = 0x0080,
		 SWP_NOACTIVATE          = 0x0010,
		 SWP_NOCOPYBITS          = 0x0100,
		 SWP_NOMOVE              = 0x0002,
		 SWP_NOOWNERZORDER       = 0x0200,
		 SWP_NOREDRAW            = 0x0008,
		 SWP_NOREPOSITION        = 0x0200,
		 SWP_NOSENDCHANGING      = 0x0400,
		 SWP_NOSIZE              = 0x0001,
		 SWP_NOZORDER            = 0x0004,
		 SWP_SHOWWINDOW          = 0x0040,
	}
	
}
