using System;
using System.Security.Cryptography.X509Certificates;
using Fenvovan.LORRERIX.Installers.FenvovanCustomActions.ActionClasses;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Fenvovan.LORRERIX.Tests
{
    public class MicActionsTests
    {
        [Fact]
        public void RetreiveCertificatesAcceptsOnlyAValidToken()
        {
            var port = TestFolder.FreePort();
            var server = MicServer.Program.Start(new[] { port.ToString(), "https://data.mxs.test/", "token-1" });
            Environment.SetEnvironmentVariable("LORRERIX_MIC_URL", $"http://127.0.0.1:{port}/");
            try
            {
                var session = new Session { ["TOKEN"] = "token-1" };
                MicActions.RetreiveCertificates(session);
                Assert.Equal("1", session["TOKEN_OK"]);
                Assert.Equal("OK", session["DIALOG_ERROR_LEVEL"]);
                Assert.Equal("https://data.mxs.test/", session["TOKEN_DATA_ENDPOINT"]);
                var certificate = new X509Certificate2(ReadSettingsActions.GetBytesFromPem(session["TOKEN_CER"]));
                Assert.Equal("CN=token-1", certificate.Subject);
                Assert.StartsWith("-----BEGIN PRIVATE KEY-----\n", session["TOKEN_KEY"]);

                session["TOKEN"] = "token-2";
                MicActions.RetreiveCertificates(session);
                Assert.Equal("0", session["TOKEN_OK"]);
                Assert.Equal("ERROR", session["DIALOG_ERROR_LEVEL"]);
                Assert.Equal("Token is not valid or expired (Unauthorized)", session["DIALOG_SHORT_MESSAGE"]);
            }
            finally
            {
                server.Close();
                Environment.SetEnvironmentVariable("LORRERIX_MIC_URL", null);
            }
        }
    }
}
