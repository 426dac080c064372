namespace AxShockwaveFlashObjects
{
    /// <summary>
    ///    Wrapper class for the _IShockwaveFlashEvents_FlashCallEvent event.
    /// </summary>
    public class _IShockwaveFlashEvents_FlashCallEvent
    {
        public string request;
        
        /// <summary>
        ///    Constructor.
        /// </summary>
        public _IShockwaveFlashEvents_FlashCallEvent(string request)
        {
            this.request = request;
        }
    }
}
