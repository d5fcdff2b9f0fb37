namespace AlgoPluginDataManager
{
    /// <summary>
    /// Handlers get no arguments, so details of the identified chip must come from elsewhere.
    /// </summary>
    public delegate void SupportedAsicIdentified();

} // end of AlgoPluginDataManager name space
