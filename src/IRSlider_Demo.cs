using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;

namespace UVIRSLIDER_Demo
{
    /// <summary>
    /// Interaction logic for IRSlider_Demo.xaml
    /// </summary>
    public partial class IRSlider_Demo : System.Windows.Controls.UserControl
    {
        #region DECLARATIONS

            // Const variables to hold the names of the processes that must be started.
            private const int WIN32_ERROR_USER_CANCELED = 1223;
            private const string IRSLIDER_DEMO_SUBDIRECTORY = "pgm_toolkit";
            private const string IRSLIDER_DEMO_INDOOR_EXE = "slider_indoors.exe";
            private const string IRSLIDER_DEMO_OUTDOOR_EXE = "slider_general.exe";
            private const string IRSLIDER_DEMO_INDOOR_PROCESS_NAME = "slider_indoors";
            private const string IRSLIDER_DEMO_OUTDOOR_PROCESS_NAME = "slider_general";

            // Required to turn program window into foreground top-level window.
            [System.Runtime.InteropServices.DllImport("user32.dll")]
            private static extern bool SetForegroundWindow(IntPtr hWnd);

            // Determines if the interface has been loaded.
            private bool is_initialized = false;
            
            // Handles animation of hand passing over the EVB
            private DispatcherTimer dwellDispatcherTimer = new DispatcherTimer();
            /// <summary>
            /// Pause after the hand reaches the right side, before it slides back left.
            /// </summary>
            private readonly TimeSpan slide_dwell = new TimeSpan(0, 0, 0, 0, 500);
            /// <summary>
            /// Longer pause after the hand returns left, before the next pass. With the 1 s slides
            /// in the XAML, one cycle takes 5 s: 1 s right, 0.5 s pause, 1 s left, 2.5 s pause.
            /// </summary>
            private readonly TimeSpan slide_interval = new TimeSpan(0, 0, 0, 2, 500);
            /// <summary>
            /// Names the storyboard the next timer tick will start. Slide_Completed flips it after
            /// each slide, so starting at right makes the first pass move right.
            /// </summary>
            private slideDirection slide_direction = slideDirection.right;
            private Storyboard slide_right;
            private Storyboard slide_left;

            // Flag to hold the status of the evb connection
            private bool _evb_connected = false;
            /// <summary>
            /// Read only when a helper is launched. True starts it through the shell with a window;
            /// false starts it directly with no window.
            /// </summary>
            private bool _showDemoConsole = false;

            /// <summary>
            /// Handle to the running helper, either started here or adopted from an instance that
            /// was already running. Its Exited event drives the restart prompt.
            /// </summary>
            private Process IrSliderDemoProcess;

            private enum slideDirection
            {
                left,
                right
            }

            // Used to hand execution of ConfigureGUI from a non gui thread to the GUI thread.
            private delegate void ConfigureGui_Delegate(bool evb_connected);

            // Enumerates the required optimization type.
            private enum SliderOptimization
            {
                indoor,
                outdoor
            }

            // Used to hand execution of GetComboBoxIndex from a non gui thread to the GUI thread.
            private delegate int GetComboBoxIndex_Delegate(ComboBox combobox);

        #endregion

        public IRSlider_Demo()
        {
            InitializeComponent();

            // Load the storyboards that animate the graphic and DispatcherTimer to 
            // trigger animation end.
            slide_right = (Storyboard)this.FindResource("SlideRight");
            slide_left = (Storyboard)this.FindResource("SlideLeft");
            // The timer drives the whole animation loop. Each tick starts one slide, and each
            // finished slide restarts the timer, so the first slide begins one dwell (0.5 s) after
            // construction.
            dwellDispatcherTimer.Stop();
            dwellDispatcherTimer.Tick += new EventHandler(dwellDispatcherTimer_Tick);
            dwellDispatcherTimer.Interval = slide_dwell;
            dwellDispatcherTimer.Start();            

            // Set last because SelectedIndex in the XAML raises SelectionChanged during
            // InitializeComponent, and that handler must not launch a helper before this point.
            is_initialized = true;
        }

        /// <summary>
        /// Used to start the appropriate timer at the appropriate interval.
        /// Gives a slight countdown before the animation begins.
        /// </summary>
        private void Slide_Completed(object sender, EventArgs e)
        {
            // Runs after each storyboard finishes. After a right slide it waits the short dwell
            // and goes left; after a left slide it waits the long interval and goes right.
            if (slide_direction == slideDirection.right)
            {
                dwellDispatcherTimer.Interval = slide_dwell;
                slide_direction = slideDirection.left;
            }
            else
            {
                dwellDispatcherTimer.Interval = slide_interval;
                slide_direction = slideDirection.right;
            }
            dwellDispatcherTimer.Start();
        }

        /// <summary>
        /// On Timer tick, stop the timer and begin the animation storyboard.
        /// </summary>
        private void dwellDispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Stopped so the storyboard is not started again while it runs; Slide_Completed starts
            // the timer again.
            dwellDispatcherTimer.Stop();
            // Restart the animation
            if (slide_direction == slideDirection.right)
            {
                slide_right.Begin();
            }
            else
            {
                slide_left.Begin();
            }
        }

        /// <summary>
        /// Forces a process to the foreground.
        /// </summary>
        /// <param name="process_name">process to force to the foreground</param>
        private void ActivateApp(string process_name)
        {
            Process[] p = Process.GetProcessesByName(process_name);

            // Only the first instance found is brought forward, and nothing happens when none is
            // running.
            if (p.Count() > 0)
            {
                SetForegroundWindow(p[0].MainWindowHandle);
            }
        }

        /// <summary>
        /// Gets the requested system process (if it is running).
        /// </summary>
        /// <param name="process_name">system process to look for</param>
        /// <returns>the Process object of the requested process</returns>
        private Process IsProcessOpen(string process_name)
        {
            Process result = null;

            // Retrieves all instances of the named process (multiple versions could be running)
            Process[] processes = Process.GetProcessesByName(process_name);
            
            // Take the first running instance, if any
            foreach(Process p in processes){
                 // Which instance comes first is not defined when several are running. Null is
                 // returned when none is.
                 result = p;
                break;
            }
            return result;
        }

        /// <summary>
        /// Loads the SelectedIndex of a ComboBox so that it can be called 
        /// from a thread other than the one that was created.
        /// </summary>
        /// <param name="combobox">System.Windows.Controls.ComboBox to get the SelectedIndex of</param>
        /// <returns>System.Windows.Controls.ComboBox.SelectedIndex</returns>
        private int GetComboBoxIndex_ThreadSafe(System.Windows.Controls.ComboBox combobox)
        {
            // The index can be requested from the Exited handler, which the Process class raises
            // off the UI thread, and a WPF control may not be read there.
            if (combobox.Dispatcher.CheckAccess())
            {
                // If the current thread is the same as the thread that was created, simply return the SelectedIndex.
                return combobox.SelectedIndex;
            }
            else
            {
                // If the current thread is NOT the same as the thread that was created, invoke the ComboBox SelectedIndex via a threadsafe handle.
                var result = combobox.Dispatcher.Invoke(new GetComboBoxIndex_Delegate(GetComboBoxIndex_ThreadSafe), DispatcherPriority.Send, new object[] { combobox });
                // Invoke blocks until the UI thread has run this method again, where CheckAccess
                // succeeds. Send gives that call the highest dispatcher priority.
                return Convert.ToInt32(result);
            }
        }

        /// <summary>
        /// This function handles setting the EVB connection status indicator when called from
        /// a thread other than the one that was created.
        /// </summary>
        /// <param name="evb_connected">Specifies whether an EVB is connected to the system.</param>
        private void ConfigureGui_ThreadSafe(bool evb_connected)
        {
            // Any element of this control works for the check, because all of them belong to the
            // UI thread.
            if (txt_Instructions.Dispatcher.CheckAccess())
            {
                // If the current thread is the same as the thread that was created, simply set the EvbConnected property.
                this.EvbConnected = evb_connected;
            }
            else
            {
                // If the current thread is NOT the same as the thread that was created, invoke the EvbConnected property via a threadsafe handle.
                txt_Instructions.Dispatcher.Invoke(new ConfigureGui_Delegate(ConfigureGui_ThreadSafe), DispatcherPriority.Send, new object[] { evb_connected });
            }
        }

        /// <summary>
        /// Gets/Sets the connection status for an EVB.
        /// </summary>
        private bool EvbConnected
        {
            get
            {
                return _evb_connected;
            }
            set
            {
                // Connected enables the tuning choice and the viewer and shows the hand. Not
                // connected greys them out, hides the hand and shows a red message, while the
                // animation keeps running.
                if (value == true)
                {
                    this.txt_Instructions.Text = "Slide your hand back and forth above the EVB and watch the LED's track your movement.";
                    this.txt_Instructions.Foreground = Brushes.Black;
                    this.comboBox_Optimization.IsEnabled = true;
                    this.btn_WaveformAnalyzer.IsEnabled = true;
                    
                    this.txt_WaveformViewer.Foreground = Brushes.Black;
                    this.img_WaveformViewer.Opacity = 1.0;

                    this.img_Hand.Visibility = Visibility.Visible;
                    this.txt_Note.Visibility = Visibility.Visible;
                    this.img_Evb.Opacity = 1.0;

                }
                else
                {
                    this.txt_Instructions.Text = "The software could not find an EVB connected to this computer.";
                    this.txt_Instructions.Foreground = Brushes.Red;
                    this.comboBox_Optimization.IsEnabled = false;
                    this.btn_WaveformAnalyzer.IsEnabled = false;

                    this.txt_WaveformViewer.Foreground = Brushes.LightGray;
                    this.img_WaveformViewer.Opacity = 0.5;
                    
                    this.img_Hand.Visibility = Visibility.Hidden;
                    this.txt_Note.Visibility = Visibility.Hidden;
                    this.img_Evb.Opacity = 0.5;
                }

                // Stored after the controls are updated, and the getter only reports the last
                // value set.
                _evb_connected = value;
            }
        }

        /// <summary>
        /// This function handles the change in indoor/outdoor sensor selection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void comboBox_Optimization_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!is_initialized)
            {
                // This function will be called before the win has loaded.  We need to circumvent this.
                return;
            }
            SliderOptimization optimization;
            // Index 0 is the "General" item in the XAML and maps to the outdoor helper. Any other
            // index, including -1 with nothing selected, maps to indoor.
            if (GetComboBoxIndex_ThreadSafe(comboBox_Optimization) == 0)
            {
                optimization = SliderOptimization.outdoor;
            }
            else
            {
                optimization = SliderOptimization.indoor;
            }

            // Whether the helper is running one second after launch is the only test used to
            // report the board as found.
            ConfigureGui_ThreadSafe(LaunchDemoExe(optimization));
        }

        private bool showDemoConsole
        {
            get
            {
                return _showDemoConsole;
            }
            set
            {
                _showDemoConsole = value;
            }
        }

        /// <summary>
        /// Starts the application that reads the information from the UVI sensors. 
        /// </summary>
        /// <param name="optimization">Specifies whether the indoor or outdoor optimization should be loaded</param>
        /// <returns></returns>
        private bool LaunchDemoExe(SliderOptimization optimization)
        {
            string process_to_terminate;
            string process_to_open;
            string executable_to_start;

            bool success = true;

            // The two helpers exclude each other, so each choice names the other one to kill and
            // its own to find or start. Any other value falls back to the outdoor pair.
            switch (optimization)
            {
                case SliderOptimization.indoor:
                    process_to_terminate = IRSLIDER_DEMO_OUTDOOR_PROCESS_NAME;
                    process_to_open = IRSLIDER_DEMO_INDOOR_PROCESS_NAME;
                    executable_to_start = IRSLIDER_DEMO_INDOOR_EXE;
                    break;

                case SliderOptimization.outdoor:
                    process_to_terminate = IRSLIDER_DEMO_INDOOR_PROCESS_NAME;
                    process_to_open = IRSLIDER_DEMO_OUTDOOR_PROCESS_NAME;
                    executable_to_start = IRSLIDER_DEMO_OUTDOOR_EXE;
                    break;

                default:
                    process_to_terminate = IRSLIDER_DEMO_INDOOR_PROCESS_NAME;
                    process_to_open = IRSLIDER_DEMO_OUTDOOR_PROCESS_NAME;
                    executable_to_start = IRSLIDER_DEMO_OUTDOOR_EXE;
                    break;
            }
            // Make sure the opposite optimization exe is shut down.
            KillIrSliderDemoExe(process_to_terminate);

            // Check if open
            Process result = IsProcessOpen(process_to_open);

            // A new helper is started only when none of the wanted kind is running, so a second
            // copy is never launched.
            if (result == null)
            {
                // clear out any past process holders
                if (IrSliderDemoProcess != null) 
                { 
                    IrSliderDemoProcess.Dispose(); 
                }

                // instantiate process object 
                IrSliderDemoProcess = new Process();

                // set start info for new  process
                IrSliderDemoProcess.StartInfo.UseShellExecute = _showDemoConsole; //show / hide console
                // CreateNoWindow has effect only when the shell is not used, so both flags follow
                // the same setting.
                IrSliderDemoProcess.StartInfo.CreateNoWindow = !_showDemoConsole;

                IrSliderDemoProcess.EnableRaisingEvents = true; // enable sender of events to send events when quits

                // Get the assembly directory and attempt to start the corresponding Executable there.
                string assembly_directory = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The helper is looked for in the pgm_toolkit folder next to this assembly, not in
                // the working directory.
                IrSliderDemoProcess.StartInfo.FileName = System.IO.Path.Combine(assembly_directory, IRSLIDER_DEMO_SUBDIRECTORY, executable_to_start);

                try 
                { 
                    IrSliderDemoProcess.Start();
                    // Blocks the calling thread, which is the UI thread when the combo box
                    // changed, for one second so that the process list shows the new helper before
                    // it is checked.
                    Thread.Sleep(1000); //give process time load and start
                }
                catch (Win32Exception ex)
                {
                    // 1223 means the user cancelled the start, so no warning is shown. The finally
                    // block still reports failure.
                    if (ex.NativeErrorCode != WIN32_ERROR_USER_CANCELED)
                    {
                        MessageBox.Show(ex.Message, "UVIRSLIDER Demo Software", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                finally 
                {
                    // verify that process is running
                    if ((IsProcessOpen(process_to_open) != null))
                    {
                        // The Exited handler is attached only after the helper is confirmed
                        // running, so a failed start raises no restart prompt.
                        IrSliderDemoProcess.Exited += new EventHandler(DemoExe_Exited);
                    }
                    else
                    {
                        IrSliderDemoProcess.Dispose(); //dispose w/o event attachment
                        success = false;
                    }
                }      
            }
            else
            {   // already started
                // clear out any past process holders
                if (IrSliderDemoProcess != null) 
                { 
                    IrSliderDemoProcess.Dispose(); 
                }

                // reassign to found exe
                IrSliderDemoProcess = result;
                // name it for the exit prompt, as a launched helper is named
                IrSliderDemoProcess.StartInfo.FileName = executable_to_start;
                // Exited fires only when EnableRaisingEvents is set, so an adopted process needs
                // it set here too.
                IrSliderDemoProcess.EnableRaisingEvents = true; // enable sender of events to send events when quits
                // attach event handler for when terminated
                IrSliderDemoProcess.Exited += new EventHandler(DemoExe_Exited); 
            }
            return success;
        }

        /// <summary>
        /// ExitedEventArgs event to handle when Demo closes when already made process.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DemoExe_Exited(object sender, EventArgs e)
        {
            // Hold the name of the proecess that has exited
            string exited_processname = ((Process)sender).StartInfo.FileName;

            // Dispose of the old exe handle, not the field, which the UI thread may already
            // have pointed at a new helper
            ((Process)sender).Dispose();

            // Ask the user whether to restart the process
            if (System.Windows.MessageBox.Show("The Background process "+ exited_processname + " has exited prematurely.  The process is required to read the UV Index from the device.\n\nWould you like to restart this process?",
                                                "uv_demo.exe has exited prematurely", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // Relaunches for the current combo box choice. This runs on the Exited thread,
                // which is why StartDemo goes through the thread-safe helpers.
                StartDemo();
            }
            else
            {
                // Choosing No marks the board as not found, so the controls are greyed out.
                ConfigureGui_ThreadSafe(false);
            }
        }

        /// <summary>
        /// Kills all instances of the UV Demo programs, if they are running.
        /// </summary>
        public void StopDemo()
        {
            // Both variants are killed, whichever one is selected.
            KillIrSliderDemoExe(IRSLIDER_DEMO_INDOOR_PROCESS_NAME);
            KillIrSliderDemoExe(IRSLIDER_DEMO_OUTDOOR_PROCESS_NAME);
        }

        /// <summary>
        /// Starts the process required to read the radiation signatures from the UVISLIDER.
        /// </summary>
        public void StartDemo()
        {
            SliderOptimization optimization;
            // Uses the same index-to-tuning mapping as the SelectionChanged handler.
            if (GetComboBoxIndex_ThreadSafe(comboBox_Optimization) == 0)
            {
                optimization = SliderOptimization.outdoor;
            }
            else
            {
                optimization = SliderOptimization.indoor;
            }
            
            ConfigureGui_ThreadSafe(LaunchDemoExe(optimization));         
        }

        /// <summary>
        /// Kills the UV Demo program, if it is running.
        /// </summary>
        /// <param name="process_name">name of the demo process</param>
        private void KillIrSliderDemoExe(string process_name)
        {
            Process applicationProcess;
            
            // Check if a the process is running.
            if ((applicationProcess = IsProcessOpen(process_name)) != null)
            {
                if (IrSliderDemoProcess != null)
                {
                    // Detached before the kill, so that ending a helper on purpose does not raise
                    // the restart prompt.
                    IrSliderDemoProcess.Exited -= new EventHandler(DemoExe_Exited);
                }
                applicationProcess.Kill(); //kill process if seen to exist
                // Waits at most 5 s and goes on even if the process has not exited by then.
                applicationProcess.WaitForExit(5000); // wait for process to close
            }

            if (IrSliderDemoProcess != null) 
            { 
                IrSliderDemoProcess.Dispose(); 
            }
        }
    }
}
