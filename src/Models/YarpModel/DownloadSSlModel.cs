namespace GalroBex.Models.YarpModel
{
    /// <summary>
    /// A certificate, its private key and the CA bundle, each as text.
    /// </summary>
    public class DownloadSSlModel
    {
        public string CertificateCrt { get; set; }
        public string PrivateKey { get; set; }
        public string CaBundleCrt { get; set; }
    }
}
