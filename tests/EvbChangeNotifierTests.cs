/*
 * Builds WM_DEVICECHANGE messages by hand, passes them to EvbChangeNotifier.HwndHandler and counts
 * the AfterUSBInserted and AfterUSBRemoved events they raise. Each message's lParam points at an
 * unmanaged copy of a DEV_BROADCAST_DEVICEINTERFACE. Every case checks that the handler returns
 * zero and leaves handled false.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace UVIRSLIDER_Demo.Tests
{
    /// <summary>
    /// Drives EvbChangeNotifier through HwndHandler, the hook MainWindow adds to its HwndSource,
    /// with WM_DEVICECHANGE messages whose lParam points at a DEV_BROADCAST_DEVICEINTERFACE.
    /// </summary>
    public class EvbChangeNotifierTests
    {
        const int WM_DEVICECHANGE = 0x0219;
        const int DBT_DEVICEARRIVAL = 0x8000;
        const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        const int DBT_DEVTYP_VOLUME = 2;

        /// <summary>
        /// The event handlers increment these counters. xUnit builds a new class instance for each
        /// test, so both start at zero.
        /// </summary>
        int inserted;
        int removed;
        readonly EvbChangeNotifier notifier = new EvbChangeNotifier();

        public EvbChangeNotifierTests()
        {
            notifier.AfterUSBInserted += (s, e) => inserted++;
            notifier.AfterUSBRemoved += (s, e) => removed++;
        }

        bool Send(int msg, int wParam, int devicetype)
        {
            var dbi = new EvbChangeNotifier.DEV_BROADCAST_DEVICEINTERFACE();
            // The size comes from the marshalled layout, so the buffer allocated below fits the
            // structure exactly.
            dbi.dbcc_size = Marshal.SizeOf(dbi);
            dbi.dbcc_devicetype = devicetype;
            dbi.dbcc_classguid = new byte[16];
            dbi.dbcc_name = new char[128];
            // The buffer is freed in finally, so it is released even when the assert on the result
            // fails.
            IntPtr lParam = Marshal.AllocHGlobal(dbi.dbcc_size);
            try
            {
                Marshal.StructureToPtr(dbi, lParam, false);
                // Starts true, so a false return shows that HwndHandler cleared it.
                bool handled = true;
                IntPtr result = notifier.HwndHandler(IntPtr.Zero, msg, new IntPtr(wParam), lParam, ref handled);
                Assert.Equal(IntPtr.Zero, result);
                return handled;
            }
            finally
            {
                Marshal.FreeHGlobal(lParam);
            }
        }

        [Fact]
        public void DeviceInterfaceArrivalRaisesInserted()
        {
            Assert.False(Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, DBT_DEVTYP_DEVICEINTERFACE));
            Assert.Equal((1, 0), (inserted, removed));
        }

        [Fact]
        public void DeviceInterfaceRemovalRaisesRemoved()
        {
            Assert.False(Send(WM_DEVICECHANGE, DBT_DEVICEREMOVECOMPLETE, DBT_DEVTYP_DEVICEINTERFACE));
            Assert.Equal((0, 1), (inserted, removed));
        }

        [Theory]
        [InlineData(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, DBT_DEVTYP_VOLUME)]
        [InlineData(WM_DEVICECHANGE, DBT_DEVICEREMOVECOMPLETE, DBT_DEVTYP_VOLUME)]
        [InlineData(0x0010, DBT_DEVICEARRIVAL, DBT_DEVTYP_DEVICEINTERFACE)]
        public void OtherBroadcastsAndMessagesRaiseNothing(int msg, int wParam, int devicetype)
        {
            // The last data row sends a message other than WM_DEVICECHANGE with arrival values,
            // and it still raises nothing.
            Assert.False(Send(msg, wParam, devicetype));
            Assert.Equal((0, 0), (inserted, removed));
        }
    }
}
