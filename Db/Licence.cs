using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Xml.Linq;
using Seldanix.GISquirrel.Pro.Db.Properties;

namespace Seldanix.GISquirrel.Pro.Db
{
    /// <summary>
    /// The GISquirrel licence. A licence file (Licence.xml: LicenceNumber, Licensee, Seats, ExpirationDate and a base64
    /// RSA/SHA-256 signature of those four values joined by line feeds) is valid when its signature verifies against the
    /// vendor's public key and it has not expired. Without one GISquirrel runs as an evaluation, counted from its first use.
    /// </summary>
    public sealed class Licence
    {
        #region Private Fields

        private const int EvaluationDays = 30;
        private const string LicenceFileName = "Licence.xml";
        private const string FirstUseFileName = "FirstUse.txt";

        /// <summary>
        /// The vendor's public key (PEM). It is not part of this source, so no licence verifies here.
        /// </summary>
        private const string VendorPublicKey = "";

        private static readonly string[] _signedFields = [nameof(LicenceNumber), nameof(Licensee), nameof(Seats), nameof(ExpirationDate)];

        private readonly string _folder;
        private bool _verified;

        #endregion Private Fields

        #region Constructors

        /// <param name="folder">The folder holding the licence and first-use files.</param>
        internal Licence(string folder)
        {
            _folder = folder;
            ReadLicenceFile();
        }

        #endregion Constructors

        #region Public Events

        public event Action<bool>? LicenceStateChanged;

        #endregion Public Events

        #region Public Properties

        public static Licence Instance { get; } = new(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GISquirrel"));

        public bool IsLicensed => _verified && ExpirationDate > DateTimeOffset.Now;

        /// <summary>
        /// Whether a licence can be installed: the installed licence file isn't read-only.
        /// </summary>
        public bool CanUpdateLicence => !File.Exists(LicenceFile) || !File.GetAttributes(LicenceFile).HasFlag(FileAttributes.ReadOnly);

        public bool EvaluationTimeElapsed => !IsLicensed && (FirstUse > DateTimeOffset.Now || DateTimeOffset.Now - FirstUse > TimeSpan.FromDays(EvaluationDays));

        public string EvaluationTimeExpiredMessage => string.Format(Resources.MessageEvaluationTimeExpired, EvaluationDays);

        /// <summary>
        /// The most records an unlicensed import writes.
        /// </summary>
        public int EvaluationLimitRecords => 1000;

        public Guid LicenceNumber { get; private set; }

        public string Licensee { get; private set; } = string.Empty;

        public int Seats { get; private set; }

        public DateTimeOffset ExpirationDate { get; private set; }

        #endregion Public Properties

        #region Private Properties

        private string LicenceFile => Path.Combine(_folder, LicenceFileName);

        /// <summary>
        /// The date of the first use, recorded on the first call.
        /// </summary>
        private DateTimeOffset FirstUse
        {
            get
            {
                string file = Path.Combine(_folder, FirstUseFileName);
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(_folder);
                    File.WriteAllText(file, DateTimeOffset.Now.ToString("o"));
                }
                return DateTimeOffset.TryParse(File.ReadAllText(file), out DateTimeOffset firstUse) ? firstUse : DateTimeOffset.MinValue;
            }
        }

        #endregion Private Properties

        #region Public Methods

        public void DisplayEvaluationDialog()
        {
            (EvaluationTimeElapsed ? EvaluationTimeExpiredMessage : Resources.MessageLicenceRequired)
                .ShowMessageBox(null, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Reads the installed licence file; its details count only when its signature verifies.
        /// </summary>
        public void ReadLicenceFile()
        {
            _verified = false;
            LicenceNumber = Guid.Empty;
            Licensee = string.Empty;
            Seats = 0;
            ExpirationDate = DateTimeOffset.MinValue;
            try
            {
                XElement licence = XElement.Load(LicenceFile);
                if (Verify(string.Join("\n", _signedFields.Select(f => licence.Element(f)!.Value)), licence.Element("Signature")!.Value))
                {
                    LicenceNumber = (Guid)licence.Element(nameof(LicenceNumber))!;
                    Licensee = licence.Element(nameof(Licensee))!.Value;
                    Seats = (int)licence.Element(nameof(Seats))!;
                    ExpirationDate = (DateTimeOffset)licence.Element(nameof(ExpirationDate))!;
                    _verified = true;
                }
            }
            catch (Exception)
            {
                // No licence file, or an unreadable one: not licensed.
            }
            LicenceStateChanged?.Invoke(IsLicensed);
        }

        /// <summary>
        /// Installs the licence file from a .zip archive and reads it.
        /// </summary>
        /// <returns>True if GISquirrel is licensed now.</returns>
        public bool SaveLicenceFiles(string zipPath)
        {
            try
            {
                using ZipArchive zip = ZipFile.OpenRead(zipPath);
                ZipArchiveEntry? entry = zip.GetEntry(LicenceFileName);
                if (entry == null)
                {
                    return false;
                }
                Directory.CreateDirectory(_folder);
                entry.ExtractToFile(LicenceFile, true);
            }
            catch (Exception ex)
            {
                ex.ShowErrorMessage();
                return false;
            }
            ReadLicenceFile();
            return IsLicensed;
        }

        #endregion Public Methods

        #region Private Methods

        private static bool Verify(string data, string signature)
        {
            try
            {
                using RSA rsa = RSA.Create();
                rsa.ImportFromPem(VendorPublicKey);
                return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion Private Methods
    }
}
