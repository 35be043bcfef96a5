using System;
using System.Runtime.InteropServices;

namespace gartevo
{
    /// <summary>
    /// The callback object that XMLHTTP's onreadystatechange takes. XMLHTTP calls its default
    /// member (DispId 0) on each ready-state change, which hands the sender to the handler.
    /// </summary>
    [ComVisible(true)]
    public class OnReadyStateChange
    {
        private object m_sender;
        private EventHandler m_handler;

        public OnReadyStateChange(object sender, EventHandler handler)
        {
            m_sender = sender;
            m_handler = handler;
        }

        [DispId(0)]
        public void Invoke()
        {
            m_handler(m_sender, EventArgs.Empty);
        }
    }
}
