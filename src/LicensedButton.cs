/*
 * Base for buttons whose disabled tooltip follows the licence state. The tooltip present at
 * construction is kept and restored when licensed; otherwise the evaluation-expired message
 * replaces it.
 */
using ArcGIS.Desktop.Framework.Contracts;
using Seldanix.GISquirrel.Pro.Db;

namespace Seldanix.GISquirrel.Pro
{
    internal class LicensedButton : Button
    {
        private string _disabledTooltip;

        protected LicensedButton()
        {
            _disabledTooltip = DisabledTooltip;
            Licence.Instance.LicenceStateChanged += OnLicenceStateChanged;
        }

        private void OnLicenceStateChanged(bool isLicensed)
        {
            if (isLicensed)
            {
                DisabledTooltip = _disabledTooltip;
                return;
            }

            DisabledTooltip = Licence.Instance.EvaluationTimeExpiredMessage;
        }
    }
}
