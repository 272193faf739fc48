// Stand-in for the LogicNP.CryptoLicensing licensing library, which no registry serves. It holds
// only the members the rule editor calls, and it always refuses: no licence loads, the status is
// never Valid, and the evaluation dialog answers false, so the editor's window closes.

namespace LogicNP.CryptoLicensing
{
    public enum LicenseStatus
    {
        Valid,
        Invalid
    }

    public class CryptoLicense
    {
        public CryptoLicense(string publicKey)
        {
        }

        public string LicenseCode { get; set; }

        public string LicenseServiceURL { get; set; }

        public LicenseStatus Status
        {
            get { return LicenseStatus.Invalid; }
        }

        /// <summary>
        /// No licence store exists here, so nothing is ever loaded.
        /// </summary>
        public bool Load()
        {
            return false;
        }

        /// <summary>
        /// Nothing is stored, so a later Load still finds no licence.
        /// </summary>
        public void Save()
        {
        }

        public bool IsEvaluationLicense()
        {
            return true;
        }

        /// <summary>
        /// Shows nothing and answers false: the evaluation is never continued.
        /// </summary>
        public bool ShowEvaluationInfoDialog(EvaluationInfoDialog dialog)
        {
            return false;
        }
    }

    public class EvaluationInfoDialog
    {
        public EvaluationInfoDialog(CryptoLicense license)
        {
        }

        public string ProductName { get; set; }

        public string PurchaseURL { get; set; }
    }
}
