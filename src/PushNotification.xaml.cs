/*
 * Shows a notification window whose bottom sits 10 px above the work area's bottom edge, and
 * closes it when its storyboard finishes.
 */
using System;
using System.Windows;

namespace Share_Evil
{
    public partial class PushNotification : Window
    {
        public PushNotification()
        {
            InitializeComponent();
            Top = SystemParameters.WorkArea.Bottom - Height - 10;
        }

        private void Storyboard_Completed(object sender, EventArgs e)
        {
            Close();
        }
    }
}
