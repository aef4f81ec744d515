namespace UVIRSLIDER_Demo
{
  using System.ComponentModel;
  using System.Data;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using System.Net;
  using System.Net.Sockets;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using System.Text;
  using System.Windows.Controls;
  using System.Windows.Interop;
  using System.Windows.Threading;
  using System.Windows.Media;
  using System.Windows.Media.Imaging;
  using System;
  using System.Windows;
  using Application = System.Windows.Forms.Application;

  /// <summary>
  /// Interaction logic for UVIndex_Demo.xaml
  /// </summary>
  public partial class UVIndex_Demo : UserControl
  {
    #region Constants

    /// <summary>
    /// A launch failure with this code shows no warning box; any other Win32 error is shown.
    /// </summary>
    const int WIN32_ERROR_USER_CANCELED = 1223;

    /// <summary>
    /// The listener binds this port on all local interfaces.
    /// </summary>
    const int UV_INDEX_UDP_PORT = 8010;                     // SunSi UV_Demo.exe will send UDP messages to this port
    private const string UV_DEMO_SUBDIRECTORY = @"pgm_toolkit";
    private const string UV_DEMO_EXE    = @"uv_demo.exe";
    private const string UV_DEMO_PROCESS_NAME = @"uv_demo";

    #endregion

    #region Member Variables

    private BackgroundWorker udpClient_worker;
    /// <summary>
    /// This flag drives both UseShellExecute and CreateNoWindow for the launch.
    /// </summary>
    private bool _showUvDemoConsole               = false;// Allows uvDemo.exe to have a console to print messages for debugging and logging
    /// <summary>
    /// Colors and texts have five entries each, indexed by the 5-scale value minus one, with the
    /// value clamped to 1..5.
    /// </summary>
    private readonly string[] UV_5Scale_Colors    = new string[] { "#FF289500", "#FFF7E400", "#FFF85900", "#FFD8001D", "#FF6B49C8" };
    private readonly string[] UV_5Scale_Text      = new string[] { "Low", "Moderate", "High", "Very High", "Extreme" };
    /// <summary>
    /// Eleven icons, indexed by the UV index minus one, with the index clamped to 1..11.
    /// </summary>
    private readonly string[] UVIndexIcon_Uri     = new string[] 
    { "pack://application:,,,/images/uv_index_graphics/C_UV01(cmyk).png", "pack://application:,,,/images/uv_index_graphics/C_UV02(cmyk).png",
      "pack://application:,,,/images/uv_index_graphics/C_UV03(cmyk).png", "pack://application:,,,/images/uv_index_graphics/C_UV04(cmyk).png",
      "pack://application:,,,/images/uv_index_graphics/C_UV05(cmyk).png", "pack://application:,,,/images/uv_index_graphics/C_UV06(cmyk).png",
      "pack://application:,,,/images/uv_index_graphics/C_UV07(cmyk).png", "pack://application:,,,/images/uv_index_graphics/C_UV08(cmyk).png",
      "pack://application:,,,/images/uv_index_graphics/C_UV09(cmyk).png", "pack://application:,,,/images/uv_index_graphics/C_UV10(cmyk).png",
      "pack://application:,,,/images/uv_index_graphics/C_UV11(cmyk).png" };
    private bool _evb_connected = false;

    #endregion

    #region Constructor

    public UVIndex_Demo()
    {
      InitializeComponent();
      // The timer only runs while EvbConnected is true, because its setter starts and stops it.
      dwellDispatcherTimer.Tick += new EventHandler(dwellDispatcherTimer_Tick);
    }

    #endregion

    #region Interface Functions

    /// <summary>
    /// Safe to call from any thread, since GUI state is set through ConfigureGui_ThreadSafe. It
    /// blocks about one second while uv_demo.exe starts. Each call creates a new listener worker.
    /// </summary>
    public void StartDemo()
    {
      // Initiate the worker thread to listen for UDP messages from the uv_demo.exe app which will be running if the EVB is connected to the PC
      udpClient_worker                            = new BackgroundWorker();
      udpClient_worker.WorkerReportsProgress    = false;
      udpClient_worker.WorkerSupportsCancellation = true;
      udpClient_worker.DoWork                   += new DoWorkEventHandler(udpClient_worker_DoWork);
      udpClient_worker.RunWorkerCompleted       += new RunWorkerCompletedEventHandler(udpClient_worker_RunWorkerCompleted);

      // Start the background worker which listens for the UV Index readings
      udpClient_worker.RunWorkerAsync();

      // Launch the UV_Demo.exe App
      if (LaunchUvDemoExe())
        // Enable the GUI controls once the UV Demo is running
        ConfigureGui_ThreadSafe(true);
      else
        // Disable the Waveform Browser Button if the launch of the UV Demo fails
        ConfigureGui_ThreadSafe(false);
    }

    public void StopDemo()
    {
      dwellDispatcherTimer.Stop();

      // CancelAsync only raises a flag. The worker sees it after its next Receive returns, so the
      // socket stays open until another datagram arrives.
      if ((udpClient_worker != null) && udpClient_worker.IsBusy)
        // Cancel the Worker Thread
        udpClient_worker.CancelAsync();

      // Terminate the UV_Demo.exe Process
      KillUvDemoExe();
    }

    #endregion

    #region Private Property/Functions

    // Delegate for Launching the UV GUI when the EVB is Connected
    private delegate void ConfigureGui_Delegate(bool evb_connected);

    // ConfigureGui - Configures the GUI controls depending if the EVB is connected
    private void ConfigureGui_ThreadSafe(bool evb_connected)
    {
      // Use the btn_WaveformAnalyzer as a proxy for if the Dispatcher is marshaling this code onto the GUI thread
      if (btn_WaveformAnalyzer.Dispatcher.CheckAccess())
      {
        // Configure the GUI Controls
        EvbConnected = evb_connected;
      }
      else
      {
        // Invoke the delegate in a thread safe manner to configure the GUI controls
        btn_WaveformAnalyzer.Dispatcher.Invoke(DispatcherPriority.Normal, new ConfigureGui_Delegate(ConfigureGui_ThreadSafe), evb_connected);
      }
    }

    // Set/Get the GUI State according to if the EVB is Connected
    private bool EvbConnected
    {
      get { return _evb_connected; }
      // Must run on the UI thread; reach it through ConfigureGui_ThreadSafe. Setting true hides
      // the acquiring label and restarts the timer at 1 s.
      set
      {
        if (value)
        {
          btn_WaveformAnalyzer.IsEnabled    = true;
          img_WaveformViewer.Opacity        = 1.0;
          txt_WaveformViewer.Foreground     = System.Windows.Media.Brushes.Black;

          img_UVIndexIcon.Visibility        = Visibility.Visible;
          brdr_Current5ScaleIndex.Visibility= Visibility.Visible;
          txt_NoEvb.Visibility              = Visibility.Hidden;
          lbl_Acquiring.Visibility          = Visibility.Hidden;

          dwellDispatcherTimer.Interval     = TimeSpan.FromMilliseconds(1000); // Set the interval a 1 sec.
          dwellDispatcherTimer.Start();
        }
        else
        {
          btn_WaveformAnalyzer.IsEnabled    = false;
          img_WaveformViewer.Opacity        = 0.5;
          txt_WaveformViewer.Foreground     = System.Windows.Media.Brushes.LightGray;

          img_UVIndexIcon.Visibility        = Visibility.Hidden;
          brdr_Current5ScaleIndex.Visibility= Visibility.Hidden;
          txt_NoEvb.Visibility              = Visibility.Visible;
          lbl_Acquiring.Visibility          = Visibility.Hidden;

          dwellDispatcherTimer.Stop();
      }

        _evb_connected = value;
      }
    }

    // Delegate for updating the UV Index and 5-Scale Index GUI controls
    private delegate void SetUvIndexGuiControl_Delegate(int uv_index, int uv_5_scale_index);

    // Set the UV Index and 5-Scale Index GUI controls in a thread safe manner
    private void SetUvIndexGuiControl_ThreadSafe(int uv_index, int uv_5_scale_index)
    {
      // Use the img_UVIndex as a proxy for if the Dispatcher is marshaling this code onto the GUI thread
      if (img_UVIndexIcon.Dispatcher.CheckAccess())
      {
        // Clip the Readings to the expected values
        if (uv_index > 10)
          uv_index = 11;
        else if (uv_index < 1)
          uv_index = 1;

        // Clamping keeps the minus-one lookups in range; for example, 7 shows Extreme and 0 shows
        // Low.
        if (uv_5_scale_index > 5)
          uv_5_scale_index = 5;
        else if (uv_5_scale_index < 1)
          uv_5_scale_index = 1;

        // Set the UV Index Icon
        var uri = new Uri(UVIndexIcon_Uri[uv_index-1]);
        // The icon comes from the index clipped to 1..11, so a reading of 0 shows C_UV01 and 14
        // shows C_UV11.
        var bitmap = new BitmapImage(uri);
        img_UVIndexIcon.Source = bitmap;

        // Set the 5-Scale index value/text/color
        var bc = new BrushConverter();
        // BrushConverter parses the #AARRGGBB strings into brushes.
        brdr_Current5ScaleIndex.Background = (Brush)bc.ConvertFrom(UV_5Scale_Colors[uv_5_scale_index - 1]);
        txt_Current5ScaleIndex.Text = UV_5Scale_Text[uv_5_scale_index - 1];
      }
      else
      {
        // Invoke the delegate in a thread safe manner to update the UV Index controls
        img_UVIndexIcon.Dispatcher.Invoke(DispatcherPriority.Normal, new SetUvIndexGuiControl_Delegate(SetUvIndexGuiControl_ThreadSafe), uv_index, uv_5_scale_index);
      }
    }

    private System.Windows.Threading.DispatcherTimer dwellDispatcherTimer = new System.Windows.Threading.DispatcherTimer();
    /// <summary>
    /// While the worker runs, the label blinks: shown for 1 s, then hidden for 2 s. Once the worker
    /// has stopped, the label stays hidden, with a 2 s interval.
    /// </summary>
    private void dwellDispatcherTimer_Tick(object sender, EventArgs e)
    {
      // Show/Hide the "Acquiring UV Index" text
      if (lbl_Acquiring.Visibility == Visibility.Visible || !udpClient_worker.IsBusy)
      {
        lbl_Acquiring.Visibility = Visibility.Hidden;
        dwellDispatcherTimer.Interval = TimeSpan.FromMilliseconds(2000); // Set the interval a 2 sec.
      }
      else
      {
        lbl_Acquiring.Visibility = Visibility.Visible;
        dwellDispatcherTimer.Interval = TimeSpan.FromMilliseconds(1000); // Set the interval a 1 sec.
      }
    }

    // UDP Client Listener Worker Thread - Listens for UDP Messages from the uvDemo.exe for updates to the UV Index
    private void udpClient_worker_DoWork(object sender, DoWorkEventArgs e)
    {
      int uv_index, uv_5_scale_index;

      // Bind the UDP client to the UV Index port
      IPEndPoint ep = new IPEndPoint(IPAddress.Any, UV_INDEX_UDP_PORT);
      System.Net.Sockets.UdpClient client = new System.Net.Sockets.UdpClient();
      // ReuseAddress with non-exclusive use lets this socket share the port with another socket
      // already bound to it. Both options must be set before Bind.
      client.ExclusiveAddressUse = false;
      client.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
      client.Client.Bind(ep);

      // Receive When message is received
      try
      {
        for (;;)
        {
          // Cancellation is only checked between datagrams, because Receive blocks with no
          // timeout. The flag is read from this loop's own worker, since StartDemo may already
          // have replaced udpClient_worker with a new one.
          if (((BackgroundWorker)sender).CancellationPending == true)
          {
            e.Cancel = true;
            break;
          }

			    // Read the UV Index and 5-Scale Readings from the UV_Demo.exe - data are sent as 5-digit ASCIIs
          byte[] data = client.Receive(ref ep);
          int uv_raw;
          // Layout: bytes 0-4 hold the raw UV value, byte 5 is skipped, and bytes 6-10 hold the
          // 5-scale value. A packet shorter than 11 bytes or with non-numeric fields is dropped,
          // and the loop keeps listening.
          if (data == null || data.Length < 11 ||
              !int.TryParse(Encoding.ASCII.GetString(data, 0, 5), out uv_raw) ||
              !int.TryParse(Encoding.ASCII.GetString(data, 6, 5), out uv_5_scale_index))
            continue;
          // Divides by 100 and rounds half up: 00349 gives 3 and 00350 gives 4.
          uv_index        = (uv_raw + 50) / 100;

          // Set the UVIndex and 5-Scale GUI controls
          SetUvIndexGuiControl_ThreadSafe(uv_index, uv_5_scale_index);
        }
      }
      finally
      {
        // Releases the port whether the loop ends by cancellation or by an exception from Receive.
        client.Close();
      }
    }

    // UDP Client Listener Worker Thread - Runworker Completed - Call Back
    private void udpClient_worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
    {
      // Bind or Receive threw, so no reading will arrive: say why
      if (e.Error != null)
        MessageBox.Show(e.Error.Message, @"UVIRSLIDER Demo Software", MessageBoxButton.OK, MessageBoxImage.Warning);
      ((BackgroundWorker)sender).Dispose();
    }

    // Launch the uv_demo.exe
    private bool LaunchUvDemoExe()
    {
      // Returns true if a uv_demo process is running afterwards, whether started here or already
      // running. On success, UvDemoProcess tracks it with Exited hooked.
      bool status = true;
      Process process;

      // Check to see if the Demo is already Running
      if ((process = IsProcessOpen(UV_DEMO_PROCESS_NAME)) == null)
      {
        // Unhook the previous UV_Demo Process in case it was launched and exited
        if (UvDemoProcess != null)
          UvDemoProcess.Exited -= UvDemoExe_Exited;
        // Exited is unhooked from the old instance before it is replaced, so that instance no
        // longer reaches the handler.
        UvDemoProcess = new Process();

        // Setup the UV Demo process
        UvDemoProcess.StartInfo.UseShellExecute = _showUvDemoConsole;   // When shell execute is false, set UseShellExecute false to create no window, and to have no console
        UvDemoProcess.StartInfo.CreateNoWindow = !_showUvDemoConsole;   // When shell execute is true, set UseShellExecute true to make the console window have focus
        // Exited is only raised when EnableRaisingEvents is true.
        UvDemoProcess.EnableRaisingEvents = true;

        // Setup the path to the UV_Demo files
        var assemblyLocation = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        UvDemoProcess.StartInfo.FileName = Path.Combine(assemblyLocation, UV_DEMO_SUBDIRECTORY, UV_DEMO_EXE);

        // Launch the UV_Demo Background Process and POST an event if the process exits
        try
        {
          UvDemoProcess.Start();
          // Blocks the calling thread for one second.
          System.Threading.Thread.Sleep(1000);   // Delay for the process to have a chance to open before the UV-Demo logic is invoked
        }
        catch (System.ComponentModel.Win32Exception ex)   // Catch Any errors, e.g., Access Denied
        {
          // The uv_demo background applications is the core to reading the UV index, ensure that it can be read
          if (ex.NativeErrorCode != WIN32_ERROR_USER_CANCELED)
            MessageBox.Show(ex.Message, @"UVIRSLIDER Demo Software", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
          // Ensure that the uv_demo process launched successfully
          if (IsProcessOpen(UV_DEMO_PROCESS_NAME) != null)
            UvDemoProcess.Exited += UvDemoExe_Exited;
          else
          {
            // Success is judged by process name, so any running uv_demo counts, not only the one
            // started here.
            UvDemoProcess.Dispose();
            status = false;
          }
        }
      }
      else
      {
        // Dispose of the UV_Demo Process in case it was launched and exited
        if (UvDemoProcess != null)
          UvDemoProcess.Dispose();

        // Hook up the UV_Demo Process
        UvDemoProcess = process;
        // Required for Exited to fire on a process found by name.
        UvDemoProcess.EnableRaisingEvents = true;
        UvDemoProcess.Exited += UvDemoExe_Exited;
      }

      return status;
    }

    // uv_demo.exe Exited, POST an error and prompt the user to fix their system - connection, permissions, etc.
    private void UvDemoExe_Exited(object sender, EventArgs e)
    {
      // Exited is raised on a thread-pool thread, since no SynchronizingObject is set, so GUI
      // changes go through ConfigureGui_ThreadSafe. The exited handle is disposed, not the
      // field, which the UI thread may already have pointed at a new uv_demo.
      ((Process)sender).Dispose();
      if (MessageBox.Show("The Background process uv_demo.exe has exited prematurely.  The process is required to read the UV Index from the device.\n\nWould you like to restart this process?", @"uv_demo.exe has exited prematurely", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
        ConfigureGui_ThreadSafe(LaunchUvDemoExe());
      else
        ConfigureGui_ThreadSafe(false);
    }

    # region SunSi UV Index Monitoring Application Members

    // Terminate the uv_demo.exe process upon the demo software closing
    private void KillUvDemoExe()
    {
      // Unhooks Exited before Kill, so a deliberate stop does not bring up the "exited
      // prematurely" prompt. It then waits up to 5 s for the exit.
      Process process;

      // Check to see if the Demo is still Running
      if ((process = IsProcessOpen(UV_DEMO_PROCESS_NAME)) != null)
      {
        // Unhook the UV_Demo Event Exited Call-Back
        if (UvDemoProcess != null)
          UvDemoProcess.Exited -= UvDemoExe_Exited;

        // If the uv_demo process is still Running, Kill the Process
        process.Kill();

        // Wait for the Process to Shutdown
        process.WaitForExit(5000);
      }

      // Dispose of the UV Demo Process
      if (UvDemoProcess != null)
        UvDemoProcess.Dispose();
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>
    /// Bring the main window of the named process to the foreground
    /// </summary>
    /// <param name="process_name"></param>
    private void ActivateApp(string process_name)
    {
      // Get all instances of process name
      Process[] processArray = Process.GetProcessesByName(process_name);
      // Only the first process with the name is brought forward; if none is running, nothing
      // happens.
      if (processArray.Count() > 0)
      {
        SetForegroundWindow(processArray[0].MainWindowHandle);
      }
    }

    /// <summary>
    /// Is Process Open Function
    /// </summary>
    /// <param name="process_name"></param>
    /// <returns></returns>
    private Process IsProcessOpen(string process_name)
    {
      // get all instances of process name
      Process[] processArray = Process.GetProcessesByName(process_name);
      // Returns the first process with this name, or null if none is running. It cannot tell one
      // instance from another.
      foreach (var process in processArray)
      {
        return process;
      }

      return null;
    }

    // uv_demo.exe
    private Process UvDemoProcess;  // Background Process that reads the UV Readings

    #endregion
    #endregion
  }
}
