namespace AxShockwaveFlashObjects
{
    /// <summary>
    ///    Wrapper class for the _IShockwaveFlashEvents_OnProgressEvent event.
    /// </summary>
    public class _IShockwaveFlashEvents_OnProgressEvent
    {
        public int percentDone;
        
        /// <summary>
        ///    Constructor.
        /// </summary>
        public _IShockwaveFlashEvents_OnProgressEvent(int percentDone)
        {
            this.percentDone = percentDone;
        }
    }
}
