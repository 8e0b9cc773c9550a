/*
 * Code-behind for the setup control; it only loads its markup.
 */
using System.Windows.Controls;

namespace RoomPilot.Views
{
    public partial class SetupView : UserControl
    {
        public SetupView()
        {
            InitializeComponent();
        }
    }
}
