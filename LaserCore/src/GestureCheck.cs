using System;
using System.Runtime.InteropServices;

internal class GestureCheck
{
	[DllImport("user32.dll",SetLastError=true)] static extern int GetRegisteredRawInputDevices([Out] RawScreen.Device[] devices,ref uint count,uint size);
	/// <summary>
	/// Feeds one report through the listener's frame step and checks whether the laser is on
	/// afterwards.
	/// </summary>
	static void Feed(Dock dock,int count,int contacts,int touching,bool on,string context)
	{
		dock.TouchListener.Report(count,contacts,touching);
		TouchCheck.Require(dock.Board.IsVisible==on,context);
	}
	/// <summary>
	/// Checks the touch-screen registration, the three-finger chord and a frame split across two
	/// reports. The board is left hidden and Enabled as it was found.
	/// </summary>
	internal static void Run(Dock dock)
	{
		var listener=dock.TouchListener;
		TouchCheck.Require(listener!=null,"touch listener missing");
		uint count=0,size=(uint)Marshal.SizeOf(typeof(RawScreen.Device));
		GetRegisteredRawInputDevices(null,ref count,size);
		var devices=new RawScreen.Device[count];
		TouchCheck.Require(count>0&&GetRegisteredRawInputDevices(devices,ref count,size)>=0,"raw input devices");
		// RIDEV_INPUTSINK: touches reach the dock while other windows have the focus.
		TouchCheck.Require(Array.Exists(devices,d=>d.UsagePage==RawScreen.Digitizer&&d.Usage==RawScreen.TouchScreen&&
			d.Flags==RawScreen.RIDEV_INPUTSINK&&d.Target==dock.Hwnd),"HID registration");
		bool enabled=listener.Enabled;
		try
		{
			listener.Enabled=true;
			Feed(dock,2,2,2,false,"two fingers toggled");
			Feed(dock,3,3,3,true,"chord on");
			Feed(dock,3,3,3,true,"held chord toggled again");
			Feed(dock,3,3,0,true,"release toggled");
			Feed(dock,3,3,3,false,"chord off");
			Feed(dock,3,3,0,false,"release toggled");
			listener.Enabled=false;
			Feed(dock,3,3,3,false,"disabled chord toggled");
			Feed(dock,3,3,0,false,"release toggled");
			listener.Enabled=true;
			// A hybrid-mode frame: 2 contacts in the first report, the third in one with count 0.
			Feed(dock,3,2,2,false,"half frame toggled");
			Feed(dock,0,1,1,true,"split frame");
			Feed(dock,3,3,0,true,"release toggled");
		}
		finally
		{
			listener.Enabled=enabled;
			if(dock.Board.IsVisible)dock.SetMode(false);
		}
	}
}
