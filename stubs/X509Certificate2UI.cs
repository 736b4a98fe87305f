// Stand-in for Windows' certificate selection dialog, which Mono does not implement
// (its X509Certificate2UI.SelectFromCollection throws NotImplementedException).
// It asks no one and chooses the first certificate it is given. Warning CS0436 is expected.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            if (certificates.Count > 0)
            {
                selected.Add(certificates[0]);
            }
            return selected;
        }
    }
}
