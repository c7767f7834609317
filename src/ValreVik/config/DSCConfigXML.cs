/*
 * Keeps the client's settings in one process-wide object that mirrors an XML file named
 * config.xml, in a folder under the user's roaming application data. The first access to Instance
 * builds the object: the constructor creates the folder if needed, then either writes the built-in
 * defaults through Save when the file is missing or empty, or lays the file's values over those
 * defaults through ReadConfig. Callers then read and change values through the properties and must
 * call Save to persist them, since no setter writes the file. The GetText, GetBool and GetDouble
 * helpers and WriteElement keep the read and write formats matched, with the API key encrypted on
 * disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using LDOfficeCore.bean;
using NLog;

namespace ValreVik.config
{
	public sealed class DSCConfigXML
	{
		private const string CONFIGURATION_FILE = "config.xml";

        /// <summary>
        /// Relative path joined to the application-data folder; the escaped backslash makes it two
        /// nested folder levels, and the constructor's CreateDirectory creates both if absent.
        /// </summary>
        public const string ADDIN_FOLDER_NAME = "SolviVo\\Digital Signature Client";

        /// <summary>
        /// Passed to EncryptString in Save and to DecryptString in ReadConfig, so both calls must
        /// use the same value or a stored key will not read back.
        /// </summary>
        private const string SOLVIVO_ENCRYPT_PASSWORD = "<encryption-password>";

        /// <summary>
        /// Marked volatile so that a thread seeing a non-null reference in the unlocked check of
        /// Instance also sees a fully constructed object.
        /// </summary>
        private static volatile DSCConfigXML instance;

        private static object syncRoot = new Object();

        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// These initializers are the defaults: ReadConfig only overwrites a field when its element
        /// is present, so any setting missing from the file keeps the value given here.
        /// </summary>
        private string uri = "http://127.0.0.1:8080/";

        private string apiKey = "";

        private string language = "en";

        private bool showDocumentPreview = false;
        private bool showSignature = false;
        private string signaturePage = "last";
        private string signatureExprX = "PAGE_CENTER - SIGN_WIDTH / 2";
        private string signatureExprY = "PAGE_MIDDLE - SIGN_HEIGHT / 2";
        private double signatureWidth = 200;
        private double signatureHeight = 100;
        private string signatureReason = "SolviVo Digital Signature Client";
        private string signatureLocation = "";
        private bool addWatermarkToSignature = false;
        private string watermarkImage = "";
        private double watermarkOpacity = 0.5;
        private double watermarkScale = 1;

        // appearance image settings stored inside <signature>
        private string signatureImageType = "logo";
        private string customSignatureImage = "";
        private bool pkcs11Automatic = true;
        private string pkcs11LibraryPath = "";

        /// <summary>
        /// Set once in the constructor; ConfigPath exposes it read-only.
        /// </summary>
        private string configPath = "";

        /// <summary>
        /// Full path of the XML file used by both Save and ReadConfig, so the constructor assigns
        /// it before choosing which of them to call.
        /// </summary>
        public string configFilename = "";

        private DSCConfigXML() 
        {
            string localFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);

            configPath = Path.Combine(localFolder, ADDIN_FOLDER_NAME);
            if (!System.IO.Directory.Exists(configPath))
                System.IO.Directory.CreateDirectory(configPath);

            configFilename = Path.Combine(configPath, CONFIGURATION_FILE);
            FileInfo info = new FileInfo(configFilename);
            // A zero-length file is treated like a missing one, because loading it would fail with
            // no root element; Save writes a complete default document instead.
            if (!info.Exists || info.Length == 0)
                this.Save();
            else                
                this.ReadConfig();
        }

        public static DSCConfigXML Instance
        {
            get 
            {
              // Double-checked locking: the outer test skips the lock once the instance exists,
              // and the inner test stops a thread that waited on the lock from building a second
              // instance.
              if (instance == null)
              {
                 lock (syncRoot)
                 {
                    if (instance == null) 
                        instance = new DSCConfigXML();
                 }
              }
              return instance;
            }
        }

        private void ReadConfig()
        {
            try
            {
                XmlDocument document = new XmlDocument();
                // With no resolver, references to external DTDs or entities in the file are not
                // fetched while loading.
                document.XmlResolver = null;
                document.Load(configFilename);
                XmlElement xmlElement = document.DocumentElement;

                if (xmlElement == null)
                    return;

                uri = GetText(xmlElement, "uri", uri);
                language = GetText(xmlElement, "language", language);

                // The stored key is encrypted; an absent or empty apikey element leaves apiKey at
                // its current value instead of decrypting an empty string.
                var encryptedApiKey = GetText(xmlElement, "apikey", string.Empty);
                if (!string.IsNullOrEmpty(encryptedApiKey))
                    apiKey = LDOfficeCore.util.Crypt.DecryptString(encryptedApiKey, SOLVIVO_ENCRYPT_PASSWORD);

                // All appearance and PKCS#11 settings live under the signature child of the root;
                // if that element is absent they all keep their defaults, including the image-type
                // fallback below.
                XmlNode sign = xmlElement.SelectSingleNode("signature");
                if (sign != null)
                {
                    showDocumentPreview = GetBool(sign, "showDocumentPreview", showDocumentPreview);
                    showSignature = GetBool(sign, "showSignature", showSignature);
                    // The page value is lowercased on read, so "Last" in the file becomes "last";
                    // the SignaturePage setter stores its value unchanged.
                    signaturePage = GetText(sign, "page", signaturePage).ToLowerInvariant();
                    signatureExprX = GetText(sign, "exprX", signatureExprX);
                    signatureExprY = GetText(sign, "exprY", signatureExprY);
                    signatureWidth = GetDouble(sign, "width", signatureWidth);
                    signatureHeight = GetDouble(sign, "height", signatureHeight);
                    signatureReason = GetText(sign, "reason", signatureReason);
                    signatureLocation = GetText(sign, "location", signatureLocation);
                    addWatermarkToSignature = GetBool(sign, "addWatermark", addWatermarkToSignature);
                    watermarkImage = GetText(sign, "watermarkImage", watermarkImage);
                    watermarkOpacity = GetDouble(sign, "watermarkOpacity", watermarkOpacity);
                    watermarkScale = GetDouble(sign, "watermarkScale", watermarkScale);
                    // An explicit appearanceImageType wins and is lowercased; otherwise a
                    // non-blank watermarkImage implies "custom"; otherwise the type stays as it
                    // was, "logo" by default. Example: a file with watermarkImage "stamp.png" and
                    // no appearanceImageType yields "custom".
                    string sType = GetText(sign, "appearanceImageType", string.Empty);
                    if (!string.IsNullOrWhiteSpace(sType))
                    {
                        signatureImageType = sType.ToLowerInvariant();
                    }
                    else if (!string.IsNullOrWhiteSpace(watermarkImage))
                    {
                        signatureImageType = "custom";
                    }

                    // Continuing the example, if customImage is also missing it stays empty, so
                    // the following check copies "stamp.png" into customSignatureImage.
                    customSignatureImage = GetText(sign, "customImage", customSignatureImage);
                    // backward compatibility: if watermarkImage exists and new field empty -> use watermarkImage
                    if (string.IsNullOrWhiteSpace(customSignatureImage) && signatureImageType == "custom")
                        customSignatureImage = watermarkImage;

                    pkcs11Automatic = GetBool(sign, "pkcs11Automatic", pkcs11Automatic);
                    pkcs11LibraryPath = GetText(sign, "pkcs11LibraryPath", pkcs11LibraryPath);
                }
            }
            catch (Exception e)
            {
                // A failure while loading or parsing is logged and shown to the user rather than
                // thrown, so Instance still returns an object; fields assigned before the failure
                // keep the file's values and the rest keep their defaults.
                log.Error(e, "Exception reading DSC configuration");
                var rm = new System.Resources.ResourceManager(typeof(resources.application));
                // GetString returns null when the key is absent, in which case the ?? supplies the
                // format string; {0} receives the exception message.
                MessageBox.Show(string.Format(rm.GetString("ConfigReadException") ?? "Error reading configuration: {0}", e.Message));
            }
        }

        internal void Save()
        {
            // FileMode.Create truncates an existing file, so each Save rewrites the whole document
            // from the current field values.
            using (var fileStream = new FileStream(configFilename, FileMode.Create, FileAccess.Write))
            {
                using (XmlTextWriter textWriter = new XmlTextWriter(fileStream, Encoding.Default))
                {
                    textWriter.Formatting = Formatting.Indented;
                    textWriter.WriteStartDocument();
                    textWriter.WriteStartElement("solvivo");

                    WriteElement(textWriter, "uri", uri);
                    // Only the API key is encrypted; a null key becomes an empty element, which
                    // ReadConfig then skips instead of decrypting.
                    WriteElement(textWriter, "apikey", apiKey == null ? "" : LDOfficeCore.util.Crypt.EncryptString(apiKey, SOLVIVO_ENCRYPT_PASSWORD));
                    WriteElement(textWriter, "language", language);

                    textWriter.WriteStartElement("signature");
                    // Booleans are written lowercase as "true" or "false", which bool.TryParse in
                    // GetBool accepts on read.
                    WriteElement(textWriter, "showDocumentPreview", showDocumentPreview.ToString().ToLowerInvariant());
                    WriteElement(textWriter, "showSignature", showSignature.ToString().ToLowerInvariant());
                    WriteElement(textWriter, "page", signaturePage);
                    WriteElement(textWriter, "exprX", signatureExprX);
                    WriteElement(textWriter, "exprY", signatureExprY);
                    // Numbers use the invariant culture, so 0.5 is written as "0.5" on any locale
                    // and GetDouble, also invariant, reads it back unchanged.
                    WriteElement(textWriter, "width", signatureWidth.ToString(CultureInfo.InvariantCulture));
                    WriteElement(textWriter, "height", signatureHeight.ToString(CultureInfo.InvariantCulture));
                    WriteElement(textWriter, "reason", signatureReason);
                    WriteElement(textWriter, "location", signatureLocation);
                    WriteElement(textWriter, "addWatermark", addWatermarkToSignature.ToString().ToLowerInvariant());
                    WriteElement(textWriter, "watermarkImage", watermarkImage);
                    WriteElement(textWriter, "watermarkOpacity", watermarkOpacity.ToString(CultureInfo.InvariantCulture));
                    WriteElement(textWriter, "watermarkScale", watermarkScale.ToString(CultureInfo.InvariantCulture));
                    // new fields for appearance selection
                    WriteElement(textWriter, "appearanceImageType", signatureImageType);
                    WriteElement(textWriter, "customImage", customSignatureImage);
                    WriteElement(textWriter, "pkcs11Automatic", pkcs11Automatic.ToString().ToLowerInvariant());
                    WriteElement(textWriter, "pkcs11LibraryPath", pkcs11LibraryPath);
                    // Closes the signature element; the root is closed next with
                    // WriteFullEndElement, so it always gets an explicit end tag.
                    textWriter.WriteEndElement();

                    textWriter.WriteFullEndElement();
                    textWriter.WriteEndDocument();
                    textWriter.Flush();
                }
            }
        }

        #region helpers

        /// <summary>
        /// Writes an element with the value as its text; a null value yields an empty element.
        /// GetText returns that element's empty InnerText rather than the default, so a null text
        /// setting saved here comes back as an empty string.
        /// </summary>
        private static void WriteElement(XmlTextWriter writer, string name, string value)
        {
            writer.WriteStartElement(name);
            if (value != null)
                writer.WriteString(value);
            
            writer.WriteEndElement();
        }

        /// <summary>
        /// Looks up a direct child by name with an XPath relative to parent; the default is
        /// returned only when the element is absent, and an empty element returns "".
        /// </summary>
        private static string GetText(XmlNode parent, string name, string defaultValue)
        {
            var node = parent.SelectSingleNode(name);
            return node == null ? defaultValue : node.InnerText;
        }

        /// <summary>
        /// Passing null as the default makes TryParse fail when the element is absent; any text
        /// other than a case-insensitive "true" or "false" also falls back to defaultValue.
        /// </summary>
        private static bool GetBool(XmlNode parent, string name, bool defaultValue)
        {
            bool result;
            return bool.TryParse(GetText(parent, name, null), out result) ? result : defaultValue;
        }

        /// <summary>
        /// Parses with NumberStyles.Float in the invariant culture: "0.5" gives 0.5, while "0,5"
        /// fails because Float does not allow a thousands separator, so defaultValue is returned.
        /// </summary>
        private static double GetDouble(XmlNode parent, string name, double defaultValue)
        {
            var text = GetText(parent, name, null);
            double result;
            if (text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result))
                return result;

            return defaultValue;
        }

        #endregion

        #region properties

        public String ApiKey
        {
            get { return apiKey; }
            set { apiKey = value; }
        }

        public String Uri
        {
            get { return uri; }
            set { uri = value; }
        }

        public String Language
        {
            get { return language; }
            set { language = value; }
        }

        public String ConfigPath
        {
            get { return configPath; }
        }

        public bool ShowDocumentPreview
        {
            get { return showDocumentPreview; }
            set { showDocumentPreview = value; }
        }

        public bool ShowSignature
        {
            get { return showSignature; }
            set { showSignature = value; }
        }

        public string SignaturePage
        {
            get { return signaturePage; }
            set { signaturePage = value; }
        }

        public string SignatureExprX
        {
            get { return signatureExprX; }
            set { signatureExprX = value; }
        }

        public string SignatureExprY
        {
            get { return signatureExprY; }
            set { signatureExprY = value; }
        }

        public double SignatureWidth
        {
            get { return signatureWidth; }
            set { signatureWidth = value; }
        }

        public double SignatureHeight
        {
            get { return signatureHeight; }
            set { signatureHeight = value; }
        }

        public string SignatureReason
        {
            get { return signatureReason; }
            // Null is stored as an empty string, so a saved reason element always has text to
            // write.
            set { signatureReason = value ?? string.Empty; }
        }

        public string SignatureLocation
        {
            get { return signatureLocation; }
            set { signatureLocation = value ?? string.Empty; }
        }

        public bool AddWatermarkToSignature
        {
            get { return addWatermarkToSignature; }
            set { addWatermarkToSignature = value; }
        }

        public string WatermarkImage
        {
            get { return watermarkImage; }
            set { watermarkImage = value; }
        }

        public double WatermarkOpacity
        {
            get { return watermarkOpacity; }
            set { watermarkOpacity = value; }
        }

        public double WatermarkScale
        {
            get { return watermarkScale; }
            set { watermarkScale = value; }
        }

        // public accessors for the appearance settings
        public string SignatureImageType
        {
            get { return signatureImageType; }
            // Blank input resets the type to "logo" and anything else is lowercased, matching how
            // ReadConfig normalizes appearanceImageType.
            set { signatureImageType = string.IsNullOrWhiteSpace(value) ? "logo" : value.ToLowerInvariant(); }
        }

        public string CustomSignatureImage
        {
            get { return customSignatureImage; }
            set { customSignatureImage = value ?? string.Empty; }
        }

        // PKCS#11 / HSM
        public bool Pkcs11Automatic
        {
            get { return pkcs11Automatic; }
            set { pkcs11Automatic = value; }
        }

        public string Pkcs11LibraryPath
        {
            get { return pkcs11LibraryPath; }
            set { pkcs11LibraryPath = value ?? string.Empty; }
        }
        
        #endregion

        #region methods

        public bool IsEmptyConfiguration()
        {
            // True when either the API key or the URI is the empty string; with the defaults the
            // URI is set but the key is empty, so a freshly created configuration counts as empty.
            return ApiKey.Equals("") || Uri.Equals("");
        }

        public LDAccount getAccount()
        {
            // Builds a new LDAccount from the current URI, API key and language on each call, so
            // values changed through the setters appear in the next account built.
            return new LDAccount(Uri, ApiKey, Language);
        }

        #endregion
	}
}
