/*
 * Turns Windows device-change messages into two .NET events, one for device-interface arrival and
 * one for removal. A caller passes a window handle to CallRegisterDeviceNotification and then
 * routes that window's messages through HwndHandler or ProcessWinMessage. Arrivals and completed
 * removals whose broadcast reports the device-interface type raise AfterUSBInserted or
 * AfterUSBRemoved.
 */
using System;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices;

public class EvbChangeNotifier
{
    const int WM_DEVICECHANGE = 0x0219;
    /// <summary>
    /// Parsed into a Guid and written into the filter's dbcc_classguid, so notifications are
    /// limited to interfaces of this class.
    /// </summary>
    const string USBClassID = "a5dcbf10-6530-11d2-901f-00c04fb951ed";
    EventHandler _AfterUSBInserted;
    EventHandler _AfterUSBRemoved;

    //http://msdn.microsoft.com/en-us/library/aa363480(v=vs.85).aspx
    public enum WM_DEVICECHANGE_WPPARAMS
    {
      DBT_DEVICEARRIVAL = 0x8000,
      DBT_DEVICEQUERYREMOVE = 0x8001,
      DBT_DEVICEREMOVECOMPLETE = 0x8004,
      DBT_CONFIGCHANGECANCELED = 0x0019,
      DBT_CONFIGCHANGED = 0x0018,
      DBT_CUSTOMEVENT = 0x8006,
      DBT_DEVICEQUERYREMOVEFAILED = 0x8002,
      DBT_DEVICEREMOVEPENDING = 0x8003,
      DBT_DEVICETYPESPECIFIC = 0x8005,
      DBT_DEVNODES_CHANGED = 0x0007,
      DBT_QUERYCHANGECONFIG = 0x0017,
      DBT_USERDEFINED = unchecked((int)0xFFFF)
    }

    const int DBT_DEVTYP_DEVICEINTERFACE = 5;

    /// <summary>
    /// Sequential Unicode layout mirrors the native broadcast: 12 bytes of ints, 16 GUID bytes and
    /// 128 two-byte chars, so Marshal.SizeOf gives 12 + 16 + 256 = 284.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public class DEV_BROADCAST_DEVICEINTERFACE
    {
        public int dbcc_size;
        public int dbcc_devicetype;
        public int dbcc_reserved;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16, ArraySubType = UnmanagedType.U1)]
        public byte[] dbcc_classguid;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)]
        public char[] dbcc_name;
    }

    [DllImport("user32.dll", EntryPoint = "RegisterDeviceNotification", SetLastError = true)]
    public static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr NotificationFilter, Int32 Flags);
    [DllImport("user32.dll", EntryPoint = "UnregisterDeviceNotification", CharSet = CharSet.Auto)]
    public static extern uint UnregisterDeviceNotification(IntPtr hHandle);

    const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;

    /// <summary>
    /// Matches the WPF HwndSourceHook signature. Setting handled to false lets later hooks and the
    /// default window procedure still see every message.
    /// </summary>
    public IntPtr HwndHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
      ProcessWinMessage(msg, wParam, lParam);
      handled = false;
      return IntPtr.Zero;
    }

    /*********************************************************
    * Called to process Windows messages.
    * ******************************************************/
    public void ProcessWinMessage(int msg, IntPtr wParam, IntPtr lParam)
    {
      if (msg == WM_DEVICECHANGE)
      {
        // wParam carries the DBT event code; every code except arrival and remove-complete is
        // ignored.
        switch ((int)wParam)
        {
          case (int)WM_DEVICECHANGE_WPPARAMS.DBT_DEVICEARRIVAL:
          {
            var dbiv = new DEV_BROADCAST_DEVICEINTERFACE();
            // Copies the native broadcast at lParam into a managed object so its header can be
            // read; broadcasts of other device types raise no event.
            Marshal.PtrToStructure(lParam, dbiv);
            if (dbiv.dbcc_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
            {
              _AfterUSBInserted(this, new EventArgs());
            }
          }
          break;

          case (int)WM_DEVICECHANGE_WPPARAMS.DBT_DEVICEREMOVECOMPLETE:
          {
            var dbiv = new DEV_BROADCAST_DEVICEINTERFACE();
            Marshal.PtrToStructure(lParam, dbiv);
            if (dbiv.dbcc_devicetype == DBT_DEVTYP_DEVICEINTERFACE)
            {
              _AfterUSBRemoved(this, new EventArgs());
            }
          }
          break;
        }
      }
    }

    public void CallRegisterDeviceNotification(IntPtr hwnd)
    {
      DEV_BROADCAST_DEVICEINTERFACE dbi = new DEV_BROADCAST_DEVICEINTERFACE();
      Int32 size = Marshal.SizeOf(dbi);
      dbi.dbcc_size = size;
      dbi.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
      dbi.dbcc_reserved = 0;
      // ToByteArray yields exactly 16 bytes, which fits SizeConst = 16 on dbcc_classguid.
      dbi.dbcc_classguid = new Guid(USBClassID).ToByteArray();
      IntPtr buffer = Marshal.AllocHGlobal(size);
      Marshal.StructureToPtr(dbi, buffer, true);
      // Flag 0 names hwnd as a window, so the system delivers notifications to it as
      // WM_DEVICECHANGE messages.
      RegisterDeviceNotification(hwnd, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
      // The filter is only read during the call.
      Marshal.FreeHGlobal(buffer);
    }

    /// <summary>
    /// These custom accessors store handlers in the private delegates that ProcessWinMessage
    /// invokes directly.
    /// </summary>
    public event EventHandler AfterUSBInserted
    {
      add { _AfterUSBInserted += value; }
      remove { _AfterUSBInserted -= value; }
    }
    public event EventHandler AfterUSBRemoved
    {
      add { _AfterUSBRemoved += value; }
      remove { _AfterUSBRemoved -= value; }
    }
}
