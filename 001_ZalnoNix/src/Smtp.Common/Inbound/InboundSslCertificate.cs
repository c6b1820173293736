/*
 * Identifies a certificate by store name and thumbprint. The store defaults to "My" and the
 * thumbprint to an empty string.
 */
namespace DravaZo.Inbound{
    public class InboundSslCertificate{
        private string _storeName = "My";
        private string _thumbprint = string.Empty;
        public string StoreName { get { return _storeName; } set { _storeName = value; } }
        public string Thumbprint { get { return _thumbprint; } set { _thumbprint = value; } }
    }
}
