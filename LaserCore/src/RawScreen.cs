using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Interop;

// Listens to the touch screen through Windows Raw Input and calls the toggle when three or more
// fingers touch at once, over any window.
internal sealed class RawScreen : IDisposable
{
    private const int WM_INPUT = 0x00FF;
    internal const uint RIDEV_REMOVE = 0x1, RIDEV_INPUTSINK = 0x100;
    private const uint RID_INPUT = 0x10000003, RIDI_PREPARSEDDATA = 0x20000005, RIM_TYPEHID = 2;
    private const int HIDP_STATUS_SUCCESS = 0x00110000, HidP_Input = 0;
    // Digitizer page: touch screen, tip switch, contact identifier and contact count.
    internal const ushort Digitizer = 0x0D, TouchScreen = 0x04, TipSwitch = 0x42, ContactId = 0x51, ContactCount = 0x54;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Device
    {
        public ushort UsagePage;
        public ushort Usage;
        public uint Flags;
        public IntPtr Target;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(Device[] devices, uint count, uint size);
    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr input, uint command, byte[] data, ref uint size, uint header);
    [DllImport("user32.dll")]
    private static extern uint GetRawInputDeviceInfo(IntPtr device, uint command, IntPtr data, ref uint size);
    [DllImport("hid.dll")]
    private static extern int HidP_GetCaps(IntPtr preparsed, [Out] ushort[] caps);
    [DllImport("hid.dll")]
    private static extern int HidP_GetSpecificValueCaps(int type, ushort page, ushort collection, ushort usage,
        [Out] byte[] caps, ref ushort length, IntPtr preparsed);
    [DllImport("hid.dll")]
    private static extern int HidP_GetUsageValue(int type, ushort page, ushort collection, ushort usage,
        out uint value, IntPtr preparsed, byte[] report, uint length);
    [DllImport("hid.dll")]
    private static extern uint HidP_MaxUsageListLength(int type, ushort page, IntPtr preparsed);
    [DllImport("hid.dll")]
    private static extern int HidP_GetUsagesEx(int type, ushort collection, [Out] ushort[] list, ref uint length,
        IntPtr preparsed, byte[] report, uint reportLength);

    private readonly HwndSource source;
    private readonly Action toggle;
    private readonly HwndSourceHook hook; // HwndSource keeps hooks only weakly, so this field holds it
    private readonly bool registered;
    private readonly int error;
    // Each touch screen's preparsed HID data and what it tells of every report, kept per device
    // handle; the preparsed data is freed on Dispose.
    private readonly Dictionary<IntPtr, Screen> devices = new Dictionary<IntPtr, Screen>();
    private int expected, seen, touching; // the frame being collected
    private bool held; // a chord toggled and no frame without touches has come since

    public bool Enabled = true;

    private sealed class Screen
    {
        public IntPtr Preparsed;
        public ushort Contacts; // contacts that one report carries
        public uint Usages; // the longest list of buttons that a report can have on
    }

    public string Status
    {
        get
        {
            return (registered ? "触屏监听已注册" : "触屏监听注册失败，错误 " + error) +
                   (Enabled ? "，三指切换已开启" : "，三指切换已关闭");
        }
    }

    public RawScreen(HwndSource source, Action toggle)
    {
        this.source = source;
        this.toggle = toggle;
        // INPUTSINK delivers touches to this window even while another window has the focus.
        registered = Register(RIDEV_INPUTSINK, source.Handle);
        if (!registered) error = Marshal.GetLastWin32Error();
        hook = Hook;
        source.AddHook(hook);
    }

    private static bool Register(uint flags, IntPtr target)
    {
        var device = new[] { new Device { UsagePage = Digitizer, Usage = TouchScreen, Flags = flags, Target = target } };
        return RegisterRawInputDevices(device, 1, (uint)Marshal.SizeOf(typeof(Device)));
    }

    private IntPtr Hook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // Not handled, so DefWindowProc still runs and releases the input.
        if (msg == WM_INPUT) Read(lParam);
        return IntPtr.Zero;
    }

    private void Read(IntPtr input)
    {
        // RAWINPUTHEADER is two DWORDs, a HANDLE and a WPARAM, so its size follows the pointer
        // size. RAWHID follows it: dwSizeHid, dwCount, then dwCount reports of dwSizeHid bytes.
        int header = 8 + 2 * IntPtr.Size;
        uint size = 0;
        if (GetRawInputData(input, RID_INPUT, null, ref size, (uint)header) != 0 || size < header + 8) return;
        var data = new byte[size];
        if (GetRawInputData(input, RID_INPUT, data, ref size, (uint)header) != size) return;
        if (BitConverter.ToUInt32(data, 0) != RIM_TYPEHID) return;
        IntPtr device = IntPtr.Size == 8 ? new IntPtr(BitConverter.ToInt64(data, 8)) : new IntPtr(BitConverter.ToInt32(data, 8));
        Screen screen = Find(device);
        if (screen == null) return;
        int length = BitConverter.ToInt32(data, header), count = BitConverter.ToInt32(data, header + 4);
        for (int i = 0; i < count && header + 8 + (i + 1) * length <= data.Length; i++)
        {
            var report = new byte[length];
            Buffer.BlockCopy(data, header + 8 + i * length, report, 0, length);
            Decode(screen, report);
        }
    }

    private Screen Find(IntPtr device)
    {
        Screen screen;
        if (devices.TryGetValue(device, out screen)) return screen;
        uint size = 0;
        GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, IntPtr.Zero, ref size);
        if (size == 0) return null;
        IntPtr preparsed = Marshal.AllocHGlobal((int)size);
        // HIDP_CAPS is 32 USHORTs; the 25th is NumberInputValueCaps. A HIDP_VALUE_CAPS is 72 bytes.
        var caps = new ushort[32];
        bool parsed = GetRawInputDeviceInfo(device, RIDI_PREPARSEDDATA, preparsed, ref size) != uint.MaxValue &&
                      HidP_GetCaps(preparsed, caps) == HIDP_STATUS_SUCCESS;
        ushort contacts = caps[24];
        // Each finger collection has one Contact Identifier, so their value caps count the contacts
        // that one report carries.
        if (!parsed || HidP_GetSpecificValueCaps(HidP_Input, Digitizer, 0, ContactId, new byte[72 * Math.Max(1, (int)contacts)],
                ref contacts, preparsed) != HIDP_STATUS_SUCCESS)
        {
            Marshal.FreeHGlobal(preparsed);
            return null;
        }
        screen = new Screen { Preparsed = preparsed, Contacts = contacts, Usages = HidP_MaxUsageListLength(HidP_Input, 0, preparsed) };
        devices[device] = screen;
        return screen;
    }

    private void Decode(Screen screen, byte[] report)
    {
        uint count;
        // A report without a contact count (another report id of the device) is no touch frame.
        if (HidP_GetUsageValue(HidP_Input, Digitizer, 0, ContactCount, out count, screen.Preparsed, report, (uint)report.Length)
            != HIDP_STATUS_SUCCESS) return;
        // Link collection 0 lists the buttons that are on in every finger collection, as
        // USAGE_AND_PAGE pairs: the usage, then its page.
        uint length = screen.Usages;
        var list = new ushort[2 * length];
        int tips = 0;
        if (HidP_GetUsagesEx(HidP_Input, 0, list, ref length, screen.Preparsed, report, (uint)report.Length) == HIDP_STATUS_SUCCESS)
            for (int i = 0; i < length; i++)
                if (list[2 * i] == TipSwitch && list[2 * i + 1] == Digitizer) tips++;
        Report((int)count, screen.Contacts, tips);
    }

    // One decoded report: its contact count, the contacts it carries and how many of them touch.
    // A count above 0 starts a frame; a hybrid-mode device sends the rest in reports whose count
    // is 0. A complete frame with three touching toggles once; the next toggle waits for a frame
    // in which nothing touches.
    internal void Report(int contactCount, int contacts, int touchingContacts)
    {
        if (contactCount > 0) { expected = contactCount; seen = 0; touching = 0; }
        else if (expected == 0) return;
        seen += contacts;
        touching += touchingContacts;
        if (seen < expected) return;
        expected = 0;
        if (touching == 0) held = false;
        else if (touching >= 3 && !held)
        {
            held = true;
            if (Enabled) toggle();
        }
    }

    public void Dispose()
    {
        Register(RIDEV_REMOVE, IntPtr.Zero);
        source.RemoveHook(hook);
        foreach (Screen screen in devices.Values) Marshal.FreeHGlobal(screen.Preparsed);
        devices.Clear();
    }
}
