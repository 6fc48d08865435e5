// Stand-in for the Windows certificate picker (System.Security.Cryptography.X509Certificates.X509Certificate2UI),
// which Mono does not implement. Compiled into the library only where the OS is not Windows; it shows no window:
// it takes the first certificate offered for single selection and all of them for multiple selection.
namespace System.Security.Cryptography.X509Certificates
{
    public static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates, string title, string message, X509SelectionFlag selectionFlag)
        {
            X509Certificate2Collection selected = new X509Certificate2Collection();
            if (selectionFlag == X509SelectionFlag.MultiSelection)
            {
                selected.AddRange(certificates);
            }
            else if (certificates.Count > 0)
            {
                selected.Add(certificates[0]);
            }
            return selected;
        }
    }
}
