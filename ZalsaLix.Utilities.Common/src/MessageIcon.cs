namespace ZalsaLix.Utilities.Common
{
    /// <summary>
    /// Icon shown with a message box.
    /// </summary>
    public enum MessageIcon
    {
        None,
        Information,
        Warning,
        Error,
        Question
    }

    /// <summary>
    /// Buttons offered by a message box.
    /// </summary>
    public enum MessageButtons
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }
}
