/*
 * Footer control that shows the product title with the executing assembly's version, opens its
 * hyperlink's target in an outside process, and underlines that link only while the mouse is over
 * it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace UVIRSLIDER_Demo
{
    /// <summary>
    /// Interaction logic for Footer.xaml
    /// </summary>
    public partial class Footer : UserControl
    {
        public Footer()
        {
            InitializeComponent();
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            txt_SoftwareTitle.Text = "Si1146 UVIRSLIDER Demo Software v." + version.ToString();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            ProcessStartInfo procStartInfo = new ProcessStartInfo(e.Uri.AbsoluteUri);
            Process.Start(procStartInfo);
            // Marking the event handled stops further handling of the same navigation request
            // after the process has been started.
            e.Handled = true;
        }

        private void Hyperlink_OnMouseEnter(object sender, EventArgs e)
        {
            sensors_Hyperlink.TextDecorations = TextDecorations.Underline;
        }

        private void Hyperlink_OnMouseLeave(object sender, EventArgs e)
        {
            // Setting this to null removes the underline that the enter handler added.
            sensors_Hyperlink.TextDecorations = null;
        }
    }
}
