namespace ADLibrary
{
    /// <summary>
    /// Receives the progress of ADManager.SaveADObjects.
    /// </summary>
    public interface IEventsHandler
    {
        /// <summary>
        /// An object was saved.
        /// </summary>
        /// <param name="index">The index of the saved object, from 0.</param>
        void onADItemSaved(int index);
    }
}
