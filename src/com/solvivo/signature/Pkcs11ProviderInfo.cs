namespace com.solvivo.signature
{
    internal sealed class Pkcs11ProviderInfo
    {
        public string Vendor { get; set; }
        public string LibraryPath { get; set; }            
        public bool HasToken { get; set; }
        public string Error { get; set; }

        public override string ToString()
        {
            // Without a vendor only the library path is shown, for example "C:\lib.dll".
            return string.IsNullOrWhiteSpace(Vendor)
                ? LibraryPath
                : Vendor + " - " + LibraryPath;
        }
    }
}
