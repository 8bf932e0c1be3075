namespace Fenvovan.LORRERIX.Installers.Common
{
    /// <summary>
    /// The result of a check, as the installer dialogs and the diagnostics tool show it. Levels:
    /// "OK", "INFO", "WARNING", "ERROR".
    /// </summary>
    public class DialogHelper
    {
        public DialogHelper(int errorCode, string title, string shortMessage, string detailMessage, string errorLevel)
        {
            ErrorCode = errorCode;
            Title = title;
            ShortMessage = shortMessage;
            DetailMessage = detailMessage;
            ErrorLevel = errorLevel;
        }

        public int ErrorCode { get; }
        public string Title { get; }
        public string ShortMessage { get; }
        public string DetailMessage { get; }
        public string ErrorLevel { get; }
    }
}
