/*
 * Hosts a main menu panel and two sensor demo panels (UV index and IR slider) and switches between
 * them. The header combo box's SelectedIndex is the single entry point: the main panel's buttons
 * only set that index, and the selection handler assigns the active_demo property, whose setter
 * shows one panel, stops the other demo and starts the chosen one. A separate waveform viewer
 * executable is either launched from a subfolder beside this assembly or, if a process with its
 * name already runs, brought to the front. USB insert/remove notifications reach the window
 * through a message hook attached in OnSourceInitialized, and each one stops both demos and
 * reapplies the current selection; closing the window stops both demos and kills the viewer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace UVIRSLIDER_Demo
{
    //====================================================================================
    //                                  MainWindow 
    //====================================================================================
    public partial class MainWindow : Window
    {

        //==================================================================
        //                    Enums and Static vars         
        //==================================================================        
        enum ActiveDemo { main, uv_index, ir_slider}

        /// <summary>
        /// Native error code treated as the user cancelling the launch; a Win32Exception carrying
        /// it is swallowed without a message box, while any other code is shown to the user.
        /// </summary>
        const int   WIN32_ERROR_USER_CANCELED = 1223;
        /// <summary>
        /// Folder name joined onto the directory of the executing assembly to locate the viewer
        /// executable.
        /// </summary>
        const string UDP_WAVEFORM_VIEWER_SUBDIRECTORY = "UDPWaveformViewer";
        const string UDP_WAVEFORM_VIEWER_EXE          = "UDPWaveformViewer.exe";
        /// <summary>
        /// Name without the .exe extension, because Process.GetProcessesByName matches on the bare
        /// process name.
        /// </summary>
        const string UDP_WAVEFORM_VIEWER_PROCESS_NAME = "UDPWaveformViewer";

        //=============================================
        //  DLLImport for bringing app to front
        //=============================================
        [DllImport("User32")]
        private static extern Boolean SetForegroundWindow(IntPtr hWnd);


        //=============================================
        //  Member variables
        //=============================================
        ActiveDemo _active_demo;
        /// <summary>
        /// One Process object is reused for every launch; its StartInfo.FileName is rewritten and
        /// an Exited handler is attached each time the viewer is started from this window.
        /// </summary>
        Process WaveformViewerProcess = new Process();
        /// <summary>
        /// Its AfterUSBInserted and AfterUSBRemoved events are subscribed in the constructor, but
        /// it only receives window messages after OnSourceInitialized hooks its HwndHandler and
        /// registers the window handle.
        /// </summary>
        EvbChangeNotifier usb_notifier = new EvbChangeNotifier();
       

        //=================================================================
        //                            CONSTRUCTOR
        //=================================================================
        public MainWindow()
        {
            // Must run before anything else here, since it creates the cntrl_ child controls that
            // every following line dereferences.
            InitializeComponent();

            //=================================================================
            //         Register for EventHandler callbacks
            //=================================================================
            usb_notifier.AfterUSBInserted += new EventHandler(USBInserted_Removed_EventHandler);
            // Insertion and removal share one handler, so both simply restart whatever demo is
            // active.
            usb_notifier.AfterUSBRemoved  += new EventHandler(USBInserted_Removed_EventHandler);

 
            // Both run buttons only change the combo box index, so every panel switch goes through
            // comboBoxEdit_DemoSelect_SelectedIndexChanged and the active_demo setter.
            cntrl_DemoMain.btn_RunUvDemo.Click     += new RoutedEventHandler(btn_RunUvDemo_Click);
            cntrl_DemoMain.btn_RunIrSliderDemo.Click += new RoutedEventHandler(btn_RunIrSliderDemo_Click);

            // This handler assigns active_demo, so it runs the setter's panel switching; the
            // constructor then sets SelectedIndex to 0 to apply the main panel at startup.
            cntrl_Header.comboBoxEdit_DemoSelect.SelectionChanged   += new System.Windows.Controls.SelectionChangedEventHandler(comboBoxEdit_DemoSelect_SelectedIndexChanged);

            // Both demo panels share a single launcher, so there is at most one viewer process
            // started from either panel.
            cntrl_UVIndexDemo.btn_WaveformAnalyzer.Click += new RoutedEventHandler(btn_WaveformAnalyzer_Click);
            cntrl_IRSliderDemo.btn_WaveformAnalyzer.Click += new RoutedEventHandler(btn_WaveformAnalyzer_Click);


            //--------------------------------------
            //  Force command selection
            //--------------------------------------
            cntrl_Header.comboBoxEdit_DemoSelect.SelectedIndex = 0;

        }

        //=================================================================
        //   Take care of any last minute clean-up on exit (on close)
        //=================================================================
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // Runs when the window closes: both demos are stopped regardless of which is active,
            // then any process with the viewer's name is killed, including one not started by this
            // window.
            cntrl_UVIndexDemo.StopDemo();
            cntrl_IRSliderDemo.StopDemo();
            KillWaveformAnalyzer();
        }


        //=================================================================
        //                       comboBoxEdit_Reset
        //      -- this can only be called from within Dispatcher
        //=================================================================
        private void comboBoxEdit_Reset()
        {
            // Overwrites the displayed text so the header shows a prompt instead of the chosen
            // item; it touches the control directly and so must run on the UI thread.
            cntrl_Header.comboBoxEdit_DemoSelect.Text = "Select Demo ...";
        }
        /// <summary>
        /// Delegate type used only to queue comboBoxEdit_Reset through the dispatcher.
        /// </summary>
        private delegate void comboBoxEdit_EventDelegate();

        /// <summary>
        /// Maps the index to a demo: 0 is main, 1 is UV index and 2 is IR slider, each also showing
        /// only its own check mark in the header. Any other index, such as -1 with nothing
        /// selected, leaves the demo and check marks unchanged but still queues the text reset.
        /// </summary>
        private void comboBoxEdit_DemoSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch(cntrl_Header.comboBoxEdit_DemoSelect.SelectedIndex)
            {
                case 0:
                    // Goes through the property setter rather than the field, so the panel switch
                    // and demo start/stop happen here.
                    active_demo = ActiveDemo.main;
                    cntrl_Header.DemoMain_CheckMark.Visibility = System.Windows.Visibility.Visible;
                    cntrl_Header.UVIndexDemo_CheckMark.Visibility = System.Windows.Visibility.Hidden;
                    cntrl_Header.IRSliderDemo_CheckMark.Visibility = System.Windows.Visibility.Hidden;
                    break;
                case 1:
                    active_demo = ActiveDemo.uv_index;
                    cntrl_Header.DemoMain_CheckMark.Visibility = System.Windows.Visibility.Hidden;
                    cntrl_Header.UVIndexDemo_CheckMark.Visibility = System.Windows.Visibility.Visible;
                    cntrl_Header.IRSliderDemo_CheckMark.Visibility = System.Windows.Visibility.Hidden;
                    break;
                case 2:
                    active_demo = ActiveDemo.ir_slider;
                    cntrl_Header.DemoMain_CheckMark.Visibility = System.Windows.Visibility.Hidden;
                    cntrl_Header.UVIndexDemo_CheckMark.Visibility = System.Windows.Visibility.Hidden;
                    cntrl_Header.IRSliderDemo_CheckMark.Visibility = System.Windows.Visibility.Visible;
                    break;
            }

            // Queued with BeginInvoke instead of called directly, so the text reset runs only
            // after the current SelectionChanged handling has returned rather than in the middle
            // of it.
            cntrl_Header.comboBoxEdit_DemoSelect.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                                                                         new MainWindow.comboBoxEdit_EventDelegate(this.comboBoxEdit_Reset));
        }


        //=================================================================
        //                              active_demo
        //     -- mimics what an onChange function might look like
        //=================================================================
        ActiveDemo active_demo
        {
            get {
                    return _active_demo;
                }
            // Each case shows exactly one panel, sets the header title, stops the demo being left
            // and, for the two sensor demos, starts the chosen one; the combo box is hidden on the
            // main panel, so there the run buttons are the only way to pick a demo.
            set {
                    switch(value)
                    {
                        //================================
                        //            MAIN
                        //================================
                        case ActiveDemo.main:
                            // For main both demos are stopped and nothing is started, so no sensor
                            // demo keeps running while the menu is shown.
                            cntrl_UVIndexDemo.Visibility = System.Windows.Visibility.Hidden;
                            cntrl_DemoMain.Visibility = System.Windows.Visibility.Visible;
                            cntrl_IRSliderDemo.Visibility = System.Windows.Visibility.Hidden;
                            cntrl_Header.comboBoxEdit_DemoSelect.Visibility = System.Windows.Visibility.Hidden;
                            cntrl_Header.title = "Si1146 UVIRSLIDER DEMO";

                            //--------------------------------------------
                            //      Clean up the demo being exited
                            //--------------------------------------------
                            cntrl_UVIndexDemo.StopDemo();
                            // StopDemo is called on both panels even when one was not running, so
                            // StopDemo has to tolerate being called while stopped.
                            cntrl_IRSliderDemo.StopDemo();


                            break;


                        //================================
                        //        IR SLIDER DEMO
                        //================================
                        case ActiveDemo.ir_slider:
                            cntrl_UVIndexDemo.Visibility = System.Windows.Visibility.Hidden;
                            cntrl_DemoMain.Visibility = System.Windows.Visibility.Hidden;
                            cntrl_IRSliderDemo.Visibility = System.Windows.Visibility.Visible;
                            cntrl_Header.comboBoxEdit_DemoSelect.Visibility = System.Windows.Visibility.Visible;
                            cntrl_Header.title = "Si1146 IR SLIDER DEMO";

                            //--------------------------------------------
                            //      Clean up the demo being exited
                            //--------------------------------------------
                            cntrl_UVIndexDemo.StopDemo();

                            //--------------------------------------------
                            //    Initialize IR SLIDER demo variables, etc
                            //--------------------------------------------
                            cntrl_IRSliderDemo.StartDemo();

                            // The IR slider case stops only the UV demo before starting the IR
                            // slider; StartDemo is called even when the IR slider was already
                            // active.
                            break;


                        //================================
                        //        UV INDEX DEMO
                        //================================
                        case ActiveDemo.uv_index:
                            cntrl_UVIndexDemo.Visibility = System.Windows.Visibility.Visible;
                            cntrl_DemoMain.Visibility = System.Windows.Visibility.Hidden;
                            cntrl_IRSliderDemo.Visibility = System.Windows.Visibility.Hidden;
                            cntrl_Header.comboBoxEdit_DemoSelect.Visibility = System.Windows.Visibility.Visible;
                            cntrl_Header.title = "Si1146 UV INDEX SENSOR";

                            //--------------------------------------------    
                            //     Clean up the demo being exited
                            //--------------------------------------------
                            cntrl_IRSliderDemo.StopDemo();

                            //--------------------------------------------
                            //        Initialize UV INDEX variables
                            //--------------------------------------------
                            cntrl_UVIndexDemo.StartDemo();

                            // Example: going from IR slider to UV index hides the IR panel, shows
                            // the UV panel, titles the header "Si1146 UV INDEX SENSOR", stops the
                            // IR slider demo and starts the UV demo.
                            break;
                    }//switch

                    // The field is stored only after the switch, and the switch does not compare
                    // against the old value, so assigning the current value again reruns the whole
                    // case; USBInserted_Removed_EventHandler depends on this to restart a demo.
                    _active_demo = value;
            } 
        }//active_demo


        //=================================================================
        //                       SELECTION CALLBACK ROUTINES
        //=================================================================
        // Select the requested tab
        //
        void btn_RunIrSliderDemo_Click(object sender, RoutedEventArgs e)
        {
            // Index 2 is the IR slider entry in the mapping used by
            // comboBoxEdit_DemoSelect_SelectedIndexChanged.
            cntrl_Header.comboBoxEdit_DemoSelect.SelectedIndex = 2;
        }

        void btn_RunUvDemo_Click(object sender, RoutedEventArgs e)
        {
            // Index 1 is the UV index entry in the same mapping.
            cntrl_Header.comboBoxEdit_DemoSelect.SelectedIndex = 1;// UV_INDEX;
        }
        //=================================================================




        //===================================================================
        //                Waveform Analyzer Window Control
        //===================================================================

        //===================================================================
        //                 btn_WaveformAnalyzer_Click
        //===================================================================
        void btn_WaveformAnalyzer_Click(object sender, RoutedEventArgs e)
        {
            // Holds the native code from a failed launch; it is only read inside the catch block.
            int errcode = 0;


            // The check is by process name, so a viewer started outside this program also counts
            // as open and is activated instead of launched.
            if (IsProcessOpen(UDP_WAVEFORM_VIEWER_PROCESS_NAME) == null)
            { 
                //--------------------------------
                //       OPEN APP
                //--------------------------------
                // we must monitor for external termination via the 'x'
                WaveformViewerProcess.EnableRaisingEvents = true;

                // register a callback function to call when app exits
                WaveformViewerProcess.Exited += new EventHandler(WaveformViewerProcess_Exited);

                // sub-folder for the executable
                string executable_path = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Example: with the assembly in directory D, the final path is
                // D\UDPWaveformViewer\UDPWaveformViewer.exe.
                executable_path = System.IO.Path.Combine(executable_path, UDP_WAVEFORM_VIEWER_SUBDIRECTORY);
                executable_path = System.IO.Path.Combine(executable_path, UDP_WAVEFORM_VIEWER_EXE);
        
                // start the app process
                WaveformViewerProcess.StartInfo.FileName = executable_path;

                //----------------------------------------------
                // Launch, but catch any execetions thrown
                //  -- 'user cancelled' (failure to open)
                //----------------------------------------------
                try
                {
                    // A Win32Exception from here (for example when the file cannot be started or
                    // the user cancels) is caught below and does not reach the click handler's
                    // caller.
                    WaveformViewerProcess.Start();
                }

                catch (System.ComponentModel.Win32Exception win32Expt)
                {
                    // Only the native code decides whether to show the exception message; other
                    // exception types are not caught here.
                    errcode = win32Expt.NativeErrorCode;

                    if (errcode != WIN32_ERROR_USER_CANCELED)
                    {
                        MessageBox.Show(win32Expt.Message,
                                        "UVIRSLIDER Demo Software",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Exclamation);
                    }
                }

            }//if
            else
            {
                //-----------------------------------------
                //            ACTIVATE APP
                //-----------------------------------------
                ActivateApp(UDP_WAVEFORM_VIEWER_PROCESS_NAME);
            }

        }
        //======================================================================
        //    WaveformViewerProcess_Exited - The user (or the app) shut down the viewer
        //======================================================================
        void WaveformViewerProcess_Exited(object sender, EventArgs e)
        {
            // Removes the handler added at launch, so repeated launches of the reused Process
            // object do not stack Exited handlers.
            WaveformViewerProcess.Exited -= new EventHandler(WaveformViewerProcess_Exited);
        }

        //===================================================================
        //                  KillWaveformAnalyzer
        //===================================================================
        void KillWaveformAnalyzer()
        {
            // Only the first process found with the viewer's name is killed; any further instances
            // are left running.
            Process process;

            if ((process = IsProcessOpen(UDP_WAVEFORM_VIEWER_PROCESS_NAME)) != null)
            {
                process.Kill();
                // Bounded wait of 5000 ms so closing the window cannot block indefinitely on a
                // process that does not exit.
                process.WaitForExit(5000); // MS -- wait up to 5 seconds
            }       
        }

        //===================================================================
        //                  ActivateApp
        //===================================================================
        void ActivateApp(string process_name)
        {
            // Brings the main window of the first process with this name forward; if none is
            // found, nothing happens.
            System.Diagnostics.Process[] procs = Process.GetProcessesByName(process_name);
            if (procs.Count() > 0)
            {
                SetForegroundWindow(procs[0].MainWindowHandle);
            }
        }

        //===================================================================
        //                    IsProcessOpen
        //===================================================================
        Process IsProcessOpen(String process_name)
        {
            // Returns the first process with the given name, or null when none exist; despite the
            // name it returns the process, not a bool.
            foreach (Process process in Process.GetProcessesByName(process_name))
            {
                return process;
            }
            return null;
        }







        //===================================================================
        //                     USB PORT MONITORING
        //===================================================================
        protected override void OnSourceInitialized(EventArgs e) 
        { 
            // The window handle exists only from this point, which is why the hook and device
            // registration are done here and not in the constructor.
            base.OnSourceInitialized(e);

            //-----------------------------------------------------------
            //  NOTE: "this" must be done in OnSourceInitialized
            // See msdn.microsoft.com/en-us/library/system.windows.interop.hwndsource.addhook.aspx
            //-----------------------------------------------------------
            WindowInteropHelper helper  = new WindowInteropHelper(this);
            HwndSource          source  = HwndSource.FromHwnd(helper.Handle);
            // Every window message for this window is passed to the notifier's HwndHandler, which
            // is where the insert/remove events originate.
            source.AddHook(new HwndSourceHook(usb_notifier.HwndHandler));

            //-----------------------------------------
            //  Register for USB insert/remove events
            //-----------------------------------------
            usb_notifier.CallRegisterDeviceNotification(helper.Handle);
        }


        //===================================================================
        //                         USBInserted_Removed_EventHandler
        //   An event handler for responding to the insert/remove of USB devices
        //   
        //  Use Case: to clean and reset the demo modules using the Evaluation Board
        //===================================================================
        void USBInserted_Removed_EventHandler(object sender, System.EventArgs e)
        {
            //--------------------------------------
            // Clean up the active demo
            //--------------------------------------
            cntrl_UVIndexDemo.StopDemo();
            // After both demos are stopped, reassigning active_demo its own value reruns the
            // setter's case: a sensor demo is started again, while on the main panel both simply
            // stay stopped.
            cntrl_IRSliderDemo.StopDemo();

            //--------------------------------------
            // Force reset of the active demo
            //--------------------------------------
            active_demo = _active_demo;

        }
    }//MainWindow
}//UVIRSLIDER_Demo
