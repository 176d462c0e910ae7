// Stand-in for Unity's system keyboard and clipboard (UnityEngine): the keyboard stays open until
// the host types into it or cancels it; the clipboard keeps its text.
namespace UnityEngine
{
    public enum TouchScreenKeyboardType { Default }

    public class TouchScreenKeyboard
    {
        public enum Status { Visible, Done, Canceled, LostFocus }

        static TouchScreenKeyboard _open;

        public string text { get; private set; } = "";
        public Status status { get; private set; } = Status.Visible;

        public static TouchScreenKeyboard Open(string text, TouchScreenKeyboardType keyboardType, bool autocorrection,
            bool multiline, bool secure, bool alert, string textPlaceholder, int characterLimit)
        {
            if (_open != null) _open.status = Status.Canceled;
            return _open = new TouchScreenKeyboard { text = text ?? "" };
        }

        /// <summary>The player answers the open keyboard: text to submit, or null to cancel.</summary>
        public static bool Answer(string typed)
        {
            if (_open == null) return false;
            if (typed == null) _open.status = Status.Canceled;
            else { _open.text = typed; _open.status = Status.Done; }
            _open = null;
            return true;
        }
    }

    public static class GUIUtility
    {
        public static string systemCopyBuffer { get; set; } = "";
    }
}
