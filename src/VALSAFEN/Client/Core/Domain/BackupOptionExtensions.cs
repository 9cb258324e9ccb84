namespace VALSAFEN.Client.Core.Domain
{
    public static class BackupOptionExtensions
    {
        /// <summary> Return true if enum has flag </summary>
        /// <returns> True if the has flag, false if the otherwise. </returns>
        public static bool Has(this BackupOption type, BackupOption value)
        {
            try
            {
                return (type & value) == value;
            }
            catch
            {
                return false;
            }
        }
    }
}
