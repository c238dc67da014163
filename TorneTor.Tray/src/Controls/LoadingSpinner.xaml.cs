/*
 * Code-behind for a spinner control; InitializeComponent loads its XAML markup.
 */
using System.Windows.Controls;

namespace TorneTor.Tray.Controls;

public partial class LoadingSpinner : UserControl
{
    #region [ Constructor ]
    public LoadingSpinner()
    {
        InitializeComponent();
    }

    #endregion
}
