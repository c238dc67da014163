/*
 * Shows a question dialog built from the given settings and returns the resulting answer.
 */
using TorneTor.Utils.Dialog;

namespace TorneTor.Tray.Windows.Dialog
{
    public interface IQuestionDialogViewModel : IDialogBaseViewModel, IViewModel
    {
        QuestionDialogResult ShowDialog(QuestionDialogSettings settings);
    }
}
