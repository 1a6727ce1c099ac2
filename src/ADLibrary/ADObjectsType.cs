namespace ADLibrary
{
    /// <summary>
    /// The kinds of Active Directory objects; the values index ADManager.m_propertiesNames.
    /// </summary>
    public enum ADObjectsType
    {
        /// <summary>
        /// The values are used as array indexes, so keep them from 0 without gaps.
        /// </summary>
        AD_USERS = 0,
        AD_CONTACTS = 1,
        AD_GROUPS = 2,
        AD_COMPUTERS = 3
    }
}
