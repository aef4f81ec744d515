/*
 * User control that exposes its title text block as a string property, so hosts read and set the
 * heading through title.
 */
using System.Windows;
using System.Windows.Controls;

namespace UVIRSLIDER_Demo
{
    /// <summary>
    /// Interaction logic for Header.xaml
    /// </summary>
    public partial class Header : UserControl
    {
        public Header()
        {
            InitializeComponent();
            
        }

        public string title
        {
            get { return txt_Title.Text; }
            set { txt_Title.Text = value; }
        }
    }
}
