/*
 * Installer custom action that exchanges the TOKEN property for a certificate and key through
 * HandleCertificates, storing them as PEM text together with the data endpoint for later steps.
 */
using Fenvovan.LORRERIX.Installers.Common;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.Certificates;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.Helpers;
using Microsoft.Deployment.WindowsInstaller;

namespace Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses
{
    public class MicActions
    {
        [CustomAction]
        public static ActionResult RetreiveCertificates(Session session)
        {
            // Reset first, so a failed attempt never leaves an earlier "1" in place.
            session["TOKEN_OK"] = "0";

            var token = session["TOKEN"];
            var result = new HandleCertificates().ProcessCertificates(token);
            // Item1 carries the connectivity status and Item2 the certificate data. A bad token
            // only shows an error dialog; the action still returns Success.
            if (result.Item1 != RestClient.ConnectivityStatus.OK)
            {
                var errorMessage = string.Format("Token is not valid or expired ({0})", result.Item1);
                var error = new DialogHelper(-1, errorMessage, errorMessage, "", "ERROR");
                SessionHelper.UpdateSession(session, error);
                return ActionResult.Success;
            }
            var pem = result.Item2.AsPemString();
            // Item1 of the PEM pair holds the certificate text and Item2 the key text.
            session["TOKEN_CER"] = pem.Item1;
            session["TOKEN_KEY"] = pem.Item2;
            session["TOKEN_DATA_ENDPOINT"] = result.Item2.DataEndpoint;
            session["TOKEN_OK"] = "1";
            var connectionOk = new DialogHelper(0, "Connection is ok",
                "Data server '" + result.Item2.DataEndpoint + "' available.", "...", "OK");
            SessionHelper.UpdateSession(session, connectionOk);

            return ActionResult.Success;
        }
    }
}
