/*
 * Runs a WPF app whose main window is a Dock. When started as "--check <logPath>", it runs a
 * self-test instead: it opens a white pad window, switches drawing mode on and off, and uses
 * WindowFromPoint to see which top-level window receives clicks. It also draws strokes, checks
 * that the pen-cursor preference persists, and calls the gesture and touch checks. It writes the
 * log to logPath and exits with 0 only if every check passes. SwitchCutout removes the dock's
 * screen rectangle from a board window's region.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Threading.Tasks;
class Program {
 [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(System.Drawing.Point p);
 [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr hwnd,uint flag);
 [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
 [STAThread] static int Main(string[] args){
  SetProcessDPIAware();
  bool check=args.Length==2&&args[0]=="--check";
  // The preference file is the log path plus a fresh GUID, so each check run starts without one;
  // the finally block deletes it.
  string preference=check?Path.GetFullPath(args[1])+"."+Guid.NewGuid().ToString("N")+".pref":null;
  var app=new Application();
  var dock=new Dock(preference);
  app.MainWindow=dock;
  app.ShutdownMode=ShutdownMode.OnMainWindowClose;
  // The test body is queued with BeginInvoke so it runs only after app.Run starts the dispatcher
  // loop.
  if(check){var log=new List<string>();int result=1;var pad=new Window{Left=150,Top=150,Width=240,Height=200,WindowStyle=WindowStyle.None,Background=Brushes.White,ShowInTaskbar=false};dock.Top+=160;pad.Show();dock.Show();dock.Dispatcher.BeginInvoke(new Action(async()=>{try{
   var pixel=new System.Drawing.Point((int)pad.PointToScreen(new Point(80,80)).X,(int)pad.PointToScreen(new Point(80,80)).Y);
   // GetAncestor flag 2 (GA_ROOT) turns whatever child window is under the pixel into its
   // top-level window, which is then compared with the pad's handle.
   Func<IntPtr> belowPoint=()=>GetAncestor(WindowFromPoint(pixel),2);var belowHwnd=new WindowInteropHelper(pad).Handle;
   // Before drawing mode the pad must be hit; 250 ms after SetMode(true) the board must cover that
   // pixel.
   await Task.Delay(200);bool off=belowPoint()==belowHwnd;dock.SetMode(true);await Task.Delay(250);bool on=belowPoint()==new WindowInteropHelper(dock.Board).Handle;
   // A point 12,12 inside the dock must still hit the dock while the board is up.
   var dockPixel=dock.PointToScreen(new Point(12,12));bool toggleHit=GetAncestor(WindowFromPoint(new System.Drawing.Point((int)dockPixel.X,(int)dockPixel.Y)),2)==dock.Hwnd;
   var board=dock.Board;if(dock.TipCursorOption.IsChecked||board.Cursor!=Cursors.None)throw new Exception("Default pen cursor");
   board.Begin(new Point(10,10));board.Add(new Point(120,50));board.End();
   var hiddenPoints=((GlowStroke)board.Surface.Children[0]).Samples;
   // One Begin/Add/End stroke must store three samples, starting at (10,10) and ending at
   // (120,50).
   if(hiddenPoints.Count!=3||hiddenPoints[0]!=new Point(10,10)||hiddenPoints[2]!=new Point(120,50))throw new Exception("Missing hidden-cursor ink");
   dock.TipCursorOption.IsChecked=true;
   if(board.Cursor!=Cursors.Arrow||board.Surface.Children.Count!=1)throw new Exception("Cursor toggle cleared ink");
   // A second Dock built from the same file must read back the shown-cursor setting.
   var reloaded=new Dock(preference);
   if(!reloaded.Board.ShowTipCursor||!reloaded.TipCursorOption.IsChecked)throw new Exception("Pen cursor preference not restored");
   reloaded.Close();
   board.Begin(new Point(12,12));board.Add(new Point(90,75));board.End();
   dock.TipCursorOption.IsChecked=false;
   // Hiding the cursor again must keep both strokes and delete the preference file.
   if(board.Cursor!=Cursors.None||board.Surface.Children.Count!=2||File.Exists(preference))throw new Exception("Cursor or strokes lost");
   dock.SetMode(false);dock.SetMode(true);await TouchCheck.CheckTipCursor(dock,pad);
   log.Add("Pen cursor hidden/shown, ink in both modes, user preference passed");
   // With a 400 ms lifetime, the stroke must be gone by the 700 ms check.
   dock.Board.Lifetime=400;dock.Board.Begin(new Point(35,35));dock.Board.End();
   await Task.Delay(700);bool expired=dock.Board.Surface.Children.Count==0;
   dock.SetMode(false);await Task.Delay(200);bool restored=belowPoint()==belowHwnd;
   GestureCheck.Run(dock);log.Add("HID registration, chord and frame tests passed");
   await TouchCheck.CheckWidth(dock,pad);log.Add("width slider thin and thick, glow geometry passed");
   await TouchCheck.RunMouse(dock,pad);log.Add("mouse draw/off/on cycles=3 passed");
   await TouchCheck.Run(dock,pad);log.Add("touch draw/off/on cycles=3 passed");
   // Any exception skips this line, so result stays 1 and the stack trace is logged.
   log.Add("off="+off+" on="+on+" toggle="+toggleHit+" expired="+expired+" restored="+restored);result=off&&on&&toggleHit&&expired&&restored?0:1;
  }catch(Exception ex){log.Add(ex.ToString());}finally{File.WriteAllLines(args[1],log);pad.Close();dock.Close();if(File.Exists(preference))File.Delete(preference);}}));
  // Closing the dock in the finally block ends app.Run, which then returns the test result.
  app.Run();return result;
  }
  app.Run(dock);return 0;
 }
}
static class SwitchCutout {
 [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd,out Rect rect);
 [DllImport("gdi32.dll")] static extern IntPtr CreateRectRgn(int left,int top,int right,int bottom);
 [DllImport("gdi32.dll")] static extern int CombineRgn(IntPtr dest,IntPtr first,IntPtr second,int mode);
 [DllImport("user32.dll")] static extern int SetWindowRgn(IntPtr hwnd,IntPtr region,bool redraw);
 [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
 [StructLayout(LayoutKind.Sequential)] struct Rect {public int Left,Top,Right,Bottom;}
 /// <summary>
 /// Clips the board's window region to everything except the dock rectangle. Both rectangles are
 /// converted to board-relative pixels: for a board at (0,0) and a dock at (100,50)-(300,110), the
 /// hole is (100,50)-(300,110). Mode 4 (RGN_DIFF) subtracts it.
 /// </summary>
 internal static bool Apply(Window board,Window dock){
  IntPtr hwnd=new WindowInteropHelper(board).Handle;
  if(!GetWindowRect(hwnd,out var boardRect)||!GetWindowRect(new WindowInteropHelper(dock).Handle,out var dockRect))return false;
  IntPtr boardRegion=CreateRectRgn(0,0,boardRect.Right-boardRect.Left,boardRect.Bottom-boardRect.Top);
  IntPtr cutout=CreateRectRgn(dockRect.Left-boardRect.Left,dockRect.Top-boardRect.Top,
   dockRect.Right-boardRect.Left,dockRect.Bottom-boardRect.Top);
  try{
   if(boardRegion==IntPtr.Zero||cutout==IntPtr.Zero||CombineRgn(boardRegion,boardRegion,cutout,4)==0)return false;
   // Once SetWindowRgn succeeds, the system owns the region, so its handle is cleared to keep the
   // finally block from deleting it.
   if(SetWindowRgn(hwnd,boardRegion,true)==0)return false;boardRegion=IntPtr.Zero;return true;
  }finally{if(boardRegion!=IntPtr.Zero)DeleteObject(boardRegion);if(cutout!=IntPtr.Zero)DeleteObject(cutout);}
 }
}
