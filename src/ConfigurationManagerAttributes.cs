namespace CysaLia.Recycler
{
    /// <summary>
    /// The plug-in's own copy of the attributes the configuration manager and Jotunn's sync read by
    /// name from a setting's tags.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>Only an admin may change it; Jotunn syncs it from the server.</summary>
        public bool? IsAdminOnly;

        /// <summary>Higher values are listed first.</summary>
        public int? Order;
    }
}
