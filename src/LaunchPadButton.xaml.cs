/*
 * A WPF button whose label text and icon are properties that read and write the txt_ButtonText and
 * img_ButtonIcon elements directly, with no separate backing state.
 */
using System.Windows;
using System.Windows.Controls;

namespace UVIRSLIDER_Demo
{
    /// <summary>
    /// Interaction logic for LaunchPadButton.xaml
    /// </summary>
    public partial class LaunchPadButton : Button
    {

        public LaunchPadButton()
        {
            // Must run before btn_Text or btn_Image is used, since both dereference elements this
            // call creates.
            InitializeComponent();
        }

        public string btn_Text
        {
            get
            {
                return this.txt_ButtonText.Text;
            }
            set
            {
                this.txt_ButtonText.Text = value;
            }
        }

        public System.Windows.Media.ImageSource btn_Image
        {
            get
            {
                return this.img_ButtonIcon.Source;
            }
            set
            {
                this.img_ButtonIcon.Source = value;
            }
        }
    }
}
