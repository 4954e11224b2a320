// Stand-in for the POS host's dialogs (Brarovo.Front.Api): a view manager answers with what its
// caller gave it, since no person sits at this host.
using System.Collections.Generic;
using Brarovo.Front.Api.Data.View;

namespace Brarovo.Front.Api.Data.View
{
    public enum InputDialogTypes
    {
        NumberPosNum
    }

    public class InputDialogResult
    {
    }

    public class NumberInputDialogResult : InputDialogResult
    {
        public NumberInputDialogResult(int number)
        {
            Number = number;
        }

        public int Number { get; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public interface IViewManager
    {
        bool? ShowYesNoCancelPopup(string title, string message, string details);
        InputDialogResult ShowInputDialog(string title, InputDialogTypes type);
    }

    /// <summary>
    /// Answers each popup and input dialog with the next answer its caller queued; null stands for Cancel.
    /// </summary>
    public sealed class AnsweringViewManager : IViewManager
    {
        public Queue<bool?> PopupAnswers { get; } = new Queue<bool?>();
        public Queue<InputDialogResult> InputAnswers { get; } = new Queue<InputDialogResult>();

        public bool? ShowYesNoCancelPopup(string title, string message, string details) => PopupAnswers.Dequeue();

        public InputDialogResult ShowInputDialog(string title, InputDialogTypes type) => InputAnswers.Dequeue();
    }
}
