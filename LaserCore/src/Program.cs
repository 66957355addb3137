/*
 * Runs a scripted end-to-end check of a dock toolbar and its drawing board. It injects real touch
 * and mouse input through user32 and asserts on the window state that results. Before sending
 * input, most steps use WindowFromPoint and GetAncestor to confirm which top-level window owns the
 * screen point. Fixed delays let the UI react between steps, and Require throws on any mismatch.
 * Run and RunMouse switch the board on, draw, switch it off, and confirm the pad underneath is hit
 * again, while CheckWidth and CheckTipCursor exercise settings. Methods that move the cursor put
 * it back in finally blocks.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Shapes;

internal class TouchCheck
{
	[DllImport("user32.dll",SetLastError=true)] static extern bool InitializeTouchInjection(uint n,uint mode);
	[DllImport("user32.dll",SetLastError=true)] static extern bool InjectTouchInput(uint n,ref TouchInfo c);
	[DllImport("user32.dll")] static extern nint WindowFromPoint(Pt pt);
	[DllImport("user32.dll")] static extern nint GetAncestor(nint w,uint f);
	[DllImport("user32.dll")] static extern bool GetCursorPos(out Pt p);
	[DllImport("user32.dll")] static extern bool SetCursorPos(int x,int y);
	[DllImport("user32.dll")] static extern void mouse_event(uint flags,uint x,uint y,uint data,nuint extra);
	[DllImport("user32.dll")] static extern bool GetCursorInfo(ref CursorState info);
	[DllImport("user32.dll")] static extern bool GetWindowFeedbackSetting(nint window,int feedback,uint flags,ref uint size,out int value);
	/// <summary>
	/// Converts a window-relative device-independent point to screen pixels, truncating any
	/// fraction toward zero.
	/// </summary>
	static Pt Locate(Window w,int x,int y)
	{
		var p=w.PointToScreen(new System.Windows.Point(x,y));
		return new Pt { X=(int)p.X,Y=(int)p.Y };
	}
	/// <summary>
	/// GetLastWin32Error is only meaningful after imports declared with SetLastError, here touch
	/// initialization and injection.
	/// </summary>
	internal static void Require(bool ok,string context)
	{
		if(!ok) throw new Exception(context+" win32="+Marshal.GetLastWin32Error());
	}
	static void Send(Pt p,uint flags)
	{
		var c=new TouchInfo();
		// Sends a single touch pointer with Id 1, which fits the one contact that Run allows in
		// InitializeTouchInjection.
		c.Pointer.Type=2;c.Pointer.Id=1;c.Pointer.Pixel=p;c.Pointer.Flags=flags;
		c.Mask=1;
		// The contact is a 4-pixel square centred on the point, and Mask 1 marks the contact
		// rectangle as filled in.
		c.Contact=new Rect { L=p.X-2,R=p.X+2,T=p.Y-2,B=p.Y+2 };
		// The struct size is part of the failure message so that a layout mismatch with the native
		// struct shows up there.
		Require(InjectTouchInput(1,ref c),"inject flags="+flags+" pos="+p.X+","+p.Y+" size="+Marshal.SizeOf(c));
	}
	/// <summary>
	/// Sends down, update and up for one contact. With draw set, the update lands 25 px to the
	/// right so the board gets a stroke rather than a tap. Run must initialize injection first.
	/// </summary>
	static async Task Tap(Window expected,Pt p,bool draw)
	{
		// GetAncestor flag 2 climbs to the root window, so a hit on a child control still matches
		// the expected top-level handle.
		Require(GetAncestor(WindowFromPoint(p),2)==new WindowInteropHelper(expected).Handle,"unexpected target");
		Send(p,0x00010006);
		await Task.Delay(65);
		if(draw)p.X+=25;
		Send(p,0x00020006);
		await Task.Delay(65);
		Send(p,0x00040000);
		await Task.Delay(180);
	}
	internal static async Task CheckTipCursor(Dock dock,Window pad)
	{
		GetCursorPos(out var original);
		try
		{
			var p=Locate(pad,80,80);
			var modes=new nint[2];
			for(int i=0;i<2;i++)
			{
				dock.TipCursorOption.IsChecked=i==1;
				// Adds i to X so the two passes put the cursor on different pixels and the second
				// SetCursorPos is a real move.
				SetCursorPos(p.X+i,p.Y);
				await Task.Delay(120);
				Require(GetAncestor(WindowFromPoint(p),2)==new WindowInteropHelper(dock.Board).Handle,"cursor target");
				var state=new CursorState { Size=Marshal.SizeOf(typeof(CursorState)) };
				Require(GetCursorInfo(ref state),"cursor info");
				// Keeps the cursor handle only when the showing bit is set, and otherwise stores
				// zero.
				modes[i]=(state.Flags&1)!=0?state.Handle:IntPtr.Zero;
				uint size=4;
				// The board's feedback setting must equal the pass index: 0 with the option
				// unchecked and 1 with it checked.
				Require(GetWindowFeedbackSetting(new WindowInteropHelper(dock.Board).Handle,1,0,ref size,out var setting)&&setting==i,"window contact feedback");
			}
			// With the option checked the cursor must be visible and must differ from the
			// unchecked pass.
			Require(modes[1]!=IntPtr.Zero&&modes[1]!=modes[0],"native pointer did not switch");
		}
		finally
		{
			dock.TipCursorOption.IsChecked=false;
			SetCursorPos(original.X,original.Y);
		}
	}
	/// <summary>
	/// Presses and releases the left button. The release sits in finally so a throw never leaves
	/// the button held. With draw set, the cursor moves 25 px right and 10 px down while pressed.
	/// </summary>
	static async Task MouseTap(Window expected,Pt p,bool draw)
	{
		Require(GetAncestor(WindowFromPoint(p),2)==new WindowInteropHelper(expected).Handle,"mouse target");
		SetCursorPos(p.X,p.Y);
		await Task.Delay(65);
		// Checks the target again after the move and the 65 ms wait, right before the button goes
		// down.
		Require(GetAncestor(WindowFromPoint(p),2)==new WindowInteropHelper(expected).Handle,"mouse target moved");
		mouse_event(0x0002,0,0,0,UIntPtr.Zero);
		try
		{
			await Task.Delay(60);
			if(draw)SetCursorPos(p.X+25,p.Y+10);
			await Task.Delay(65);
		}
		finally
		{
			mouse_event(0x0004,0,0,0,UIntPtr.Zero);
		}
		await Task.Delay(130);
	}

	/// <summary>
	/// Presses at the grip and moves in five steps of 8 px left and 3 px down, for a total of 40
	/// left and 15 down.
	/// </summary>
	static async Task Drag(Dock dock,bool on)
	{
		var grip=Locate(dock,18,24);
		var oldSpot=Locate(dock,144,24);
		Require(GetAncestor(WindowFromPoint(grip),2)==dock.Hwnd,"grip target");
		SetCursorPos(grip.X,grip.Y);
		await Task.Delay(60);
		Require(GetAncestor(WindowFromPoint(grip),2)==dock.Hwnd,"grip moved");
		mouse_event(0x0002,0,0,0,UIntPtr.Zero);
		try
		{
			await Task.Delay(60);
			for(int i=1;i<=5;i++)
			{
				SetCursorPos(grip.X-i*8,grip.Y+i*3);
				await Task.Delay(24);
			}
		}
		finally
		{
			mouse_event(0x0004,0,0,0,UIntPtr.Zero);
		}
		await Task.Delay(65);
		var moved=Locate(dock,18,24);
		// For example, a grip at (500,300) means the dock's grip point must end within 2 px of
		// (460,315).
		Require(Math.Abs(moved.X-grip.X+40)<=2&&Math.Abs(moved.Y-grip.Y-15)<=2,"drag distance "+grip.X+","+grip.Y+" -> "+moved.X+","+moved.Y+" mode="+on);
		// Dragging must not change board visibility.
		Require(dock.Board.IsVisible==on,"drag toggled mode");
		Require(GetAncestor(WindowFromPoint(moved),2)==dock.Hwnd,"new cutout");
		// With the board shown, the spot the dock left at (144,24) must now hit the board.
		if(on)Require(GetAncestor(WindowFromPoint(oldSpot),2)==new WindowInteropHelper(dock.Board).Handle,"old cutout remained");
	}

	public static async Task CheckWidth(Dock dock,Window pad)
	{
		GetCursorPos(out var original);
		try
		{
			var menu=dock.MenuButton;
			var menuCenter=menu.PointToScreen(new System.Windows.Point(menu.ActualWidth/2,menu.ActualHeight/2));
			await MouseTap(dock,new Pt{X=(int)menuCenter.X,Y=(int)menuCenter.Y},false);
			var slider=dock.WidthSlider;
			Require(slider.IsVisible&&slider.ActualWidth>50,"width menu did not open");
			foreach(var ratio in new[]{ .08,.93 })
			{
				var p=slider.PointToScreen(new System.Windows.Point(slider.ActualWidth*ratio,slider.ActualHeight/2));
				var point=new Pt{X=(int)p.X,Y=(int)p.Y};
				// The slider is hit-tested against its own HwndSource, which can differ from the
				// dock's window.
				var source=(HwndSource)PresentationSource.FromVisual(slider);
				Require(GetAncestor(WindowFromPoint(point),2)==source.Handle,"width control target");
				SetCursorPos(point.X,point.Y);
				await Task.Delay(50);
				mouse_event(0x0002,0,0,0,UIntPtr.Zero);
				await Task.Delay(80);
				mouse_event(0x0004,0,0,0,UIntPtr.Zero);
				await Task.Delay(100);
				// A click near the left end (ratio .08) must give a width of at most 5, and one
				// near the right end (.93) at least 20.
				Require(ratio<.5?dock.Board.InkWidth<=5:dock.Board.InkWidth>=20,"slider adjustment");
				dock.Board.Begin(new System.Windows.Point(60,60),-1);
				// Begin is expected to add a GlowStroke as the last surface child, and End closes
				// it afterwards.
				var stroke=(GlowStroke)dock.Board.Surface.Children[dock.Board.Surface.Children.Count-1];
				// Children 0, 4 and 6 are the halo, inner and centre layers. The halo must be
				// wider than the ink width and the centre narrower, and the centre must be opaque
				// white.
				var halo=(Polyline)stroke.Children[0];var inner=(Polyline)stroke.Children[4];var center=(Polyline)stroke.Children[6];
				Require(inner.StrokeThickness==dock.Board.InkWidth&&halo.StrokeThickness>inner.StrokeThickness&&
					center.StrokeThickness<inner.StrokeThickness&&center.Stroke.ToString()=="#FFFFFFFF","glow widths");
				dock.Board.End();
			}
			dock.SettingsMenu.IsOpen=false;
		}
		finally
		{
			SetCursorPos(original.X,original.Y);
		}
	}
	/// <summary>
	/// Each of three rounds uses a drag with the board off, a toggle on, a drawn stroke, a drag
	/// with the board on and a toggle off. The dock then shifts 15 px left so the next round hits
	/// new coordinates.
	/// </summary>
	public static async Task RunMouse(Dock dock,Window pad)
	{
		GetCursorPos(out var original);
		try
		{
			for(int i=0;i<3;i++)
			{
				var toolbar=Locate(dock,65,24);
				var pen=Locate(pad,80,80);
				await Drag(dock,false);
				toolbar=Locate(dock,65,24);
				await MouseTap(dock,toolbar,false);
				Require(dock.Board.IsVisible,"mouse on");
				await MouseTap(dock.Board,pen,true);
				Require(dock.Board.Surface.Children.Count>0,"mouse ink");
				await Drag(dock,true);
				toolbar=Locate(dock,65,24);dock.Board.Activate();await Task.Delay(85);
				await MouseTap(dock,toolbar,false);
				Require(!dock.Board.IsVisible,"mouse off");
				// After switching off, the pen point must hit the pad again.
				Require(GetAncestor(WindowFromPoint(pen),2)==new WindowInteropHelper(pad).Handle,"underlying input");
				dock.Left-=15;await Task.Delay(65);
			}
		}
		finally
		{
			SetCursorPos(original.X,original.Y);
		}
	}
	public static async Task Run(Dock dock,Window pad)
	{
		// Allows at most one simultaneous contact, which is why every injected pointer uses Id 1.
		Require(InitializeTouchInjection(1,3),"init");
		for(int i=0;i<3;i++)
		{
			var toolbar=Locate(dock,65,24);
			var pen=Locate(pad,80,80);
			await Tap(dock,toolbar,false);
			Require(dock.Board.IsVisible,"switch on");
			await Tap(dock.Board,pen,true);
			Require(dock.Board.Surface.Children.Count>0,"touch did not draw");
			dock.Board.Activate();await Task.Delay(100);
			await Tap(dock,toolbar,false);
			Require(!dock.Board.IsVisible,"switch off");
			Require(GetAncestor(WindowFromPoint(pen),2)==new WindowInteropHelper(pad).Handle,"lower window not restored");
			dock.Left-=12;await Task.Delay(65);
		}
	}

	/// <summary>
	/// Size must be set to the struct size before GetCursorInfo, as done in CheckTipCursor.
	/// </summary>
	struct CursorState
	{
		public int Size;
		public int Flags;
		public nint Handle;
		public Pt Position;
	}
	/// <summary>
	/// Field order and types must match the native pointer info layout, because InjectTouchInput
	/// reads it by reference.
	/// </summary>
	struct PointerInfo
	{
		public uint Type;
		public uint Id;
		public uint Frame;
		public uint Flags;
		public nint Source;
		public nint Target;
		public Pt Pixel;
		public Pt Himetric;
		public Pt RawPixel;
		public Pt RawHimetric;
		public uint Time;
		public uint History;
		public int Input;
		public uint Keys;
		public ulong Performance;
		public uint Button;
	}
	struct Pt
	{
		public int X;
		public int Y;
	}
	struct Rect
	{
		public int L;
		public int T;
		public int R;
		public int B;
	}
	/// <summary>
	/// Pointer is embedded first, followed by the touch-specific flags, mask, contact rectangles,
	/// orientation and pressure.
	/// </summary>
	struct TouchInfo
	{
		public PointerInfo Pointer;
		public uint Flags;
		public uint Mask;
		public Rect Contact;
		public Rect RawContact;
		public uint Orientation;
		public uint Pressure;
	}
}
