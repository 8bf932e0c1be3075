/*
 * Copies a DialogHelper's code, title, messages and level into five fixed session properties,
 * where the installer's dialog can read them. The second overload first wraps a plain message into
 * a DialogHelper.
 */
using Fenvovan.LORRERIX.Installers.Common;
using Microsoft.Deployment.WindowsInstaller;

namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.Helpers
{
    /// <summary>
    /// Hands a check result to the installer dialog through session properties.
    /// </summary>
    public static class SessionHelper
    {
        public static void UpdateSession(Session session, DialogHelper dialogHelper)
        {
            session["DIALOG_ERROR_CODE"] = dialogHelper.ErrorCode.ToString();
            session["DIALOG_TITLE"] = dialogHelper.Title;
            session["DIALOG_SHORT_MESSAGE"] = dialogHelper.ShortMessage;
            session["DIALOG_DETAIL_MESSAGE"] = dialogHelper.DetailMessage;
            session["DIALOG_ERROR_LEVEL"] = dialogHelper.ErrorLevel;
        }

        public static void UpdateSession(Session session, string message, string errorLevel)
        {
            // The message fills both the title and the short message, with code 0 and an empty
            // detail.
            UpdateSession(session, new DialogHelper(0, message, message, "", errorLevel));
        }
    }
}
