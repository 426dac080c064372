namespace AxShockwaveFlashObjects
{
    /// <summary>
    ///    Wrapper class for the _IShockwaveFlashEvents_OnReadyStateChangeEvent event.
    /// </summary>
    public class _IShockwaveFlashEvents_OnReadyStateChangeEvent
    {
        public int newState;
        
        /// <summary>
        ///    Constructor.
        /// </summary>
        public _IShockwaveFlashEvents_OnReadyStateChangeEvent(int newState)
        {
            this.newState = newState;
        }
    }
}
