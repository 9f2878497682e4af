/*
 * Main window whose constructor only loads its XAML-defined content.
 */
#region

using System.Windows;

#endregion

namespace Prirorio
{
    public partial class MainWindow
    {
        #region Constructors

        public MainWindow() =>
            InitializeComponent();

        #endregion
    }
}
