/*
 * Handler for a text box's preview key-down event, taking WPF's sender and arguments.
 */
using System.Windows;
using System.Windows.Input;

namespace TorneTor.Tray.ViewBehaviors
{
    internal interface ITextBoxPreviewKeyDownBehavior
    {
        void OnPreviewKeyDown(object sender, KeyEventArgs e);
    }
}
