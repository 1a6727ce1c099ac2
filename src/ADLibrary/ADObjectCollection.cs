using System.DirectoryServices;

namespace ADLibrary
{
    /// <summary>
    /// The Active Directory objects of one type, as found by ADManager.GetADObjects.
    /// </summary>
    public class ADObjectCollection
    {
        /// <summary>
        /// The found objects.
        /// </summary>
        public SearchResultCollection searchResult = null;

        /// <summary>
        /// The type of the found objects.
        /// </summary>
        public ADObjectsType objectsType;

        /// <summary>
        /// The number of rows saved as they are; the later rows read "Trial" as cn and name. -1 is no limit.
        /// </summary>
        public int licenseLimit = -1;

        /// <summary>
        /// searchResult stays null until a search fills it, and licenseLimit stays -1, no limit,
        /// unless the caller sets it.
        /// </summary>
        public ADObjectCollection(ADObjectsType objectType)
        {
            objectsType = objectType;
        }
    }
}
