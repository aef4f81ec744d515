/*
 * User control whose two button handlers pass work to outside processes: one opens Explorer on the
 * running assembly, the other starts a fixed web address held in a constant.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace UVIRSLIDER_Demo
{
    /// <summary>
    /// Interaction logic for DemoMain.xaml
    /// </summary>
    public partial class DemoMain : UserControl
    {
        /// <summary>
        /// Fixed web address that the toolkit download button hands to Process.Start.
        /// </summary>
        const string programmersToolkitUri = "http://www.sensorvendor.example/products/sensors/Pages/optical-sensor-software.aspx";
       
        public DemoMain()
        {
            InitializeComponent();
         }
        private void btn_BrowseFolder_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The /select, switch makes Explorer open the folder that holds the assembly file and
            // highlight that file, rather than opening the file itself.
            Process.Start("explorer.exe", "/select," + Assembly.GetExecutingAssembly().Location);
        }
        private void btn_DownloadSi114xProgrammersToolkit_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo(programmersToolkitUri);
            Process.Start(procStartInfo);
        }
    }
}
