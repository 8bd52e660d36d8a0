/*
 * Sets which conditions a transfer may run under.
 */
namespace Selrolia.WindowsPhone.Model
{
    public enum TransferPreferences
    {
        None = 0,
        AllowCellular = 1,
        AllowBattery = 2,
        /// <summary>
        /// Equals AllowCellular | AllowBattery, i.e. 1 | 2 = 3.
        /// </summary>
        AllowCellularAndBattery = 3,
        /// <summary>
        /// AllowCarrierNetwork is 1 and AllowRoaming is 2, sharing values with the members above.
        /// </summary>
        AllowCarrierNetwork = AllowCellular,
        AllowRoaming = AllowBattery
    }
}
