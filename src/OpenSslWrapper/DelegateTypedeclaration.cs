namespace Fenvovan.LORRERIX.OpenSslWrapper {
    /// <summary>
    /// OpenSSL's result of a certificate verification.
    /// </summary>
    public enum X509_Verification_Response {
        X509_V_OK = 0
    }

    /// <summary>
    /// The callback is called during cert verification
    /// </summary>
    /// <param name="preverify_ok">If preverify was successful.</param>
    /// <param name="depth">Depth of certification.</param>
    /// <param name="x509_response">X509 enum parameter containing the callback response.</param>
    /// <param name="ctx">Pointer to the this context.</param>
    /// <returns>True if verify.</returns>
    public delegate bool CertificateCallbackManaged(
        bool preverify_ok,
        int depth,
        X509_Verification_Response x509_response,
        System.IntPtr ctx);
}
