using System.Runtime.InteropServices;

namespace Aldetix.AuskeyManager.KeyStore
{
    /// <summary>
    /// This class is used by the AUSkey KeyStore renewal process. Use it to implement a
    /// custom renewal process or to extend basic HTTP functionality.
    /// </summary>
    [ComVisible(false)]
    public abstract class AldetixRenewer
    {
        #region Members

        /// <summary>
        /// The exposes the current KeyStore's AldetixProperties to this class. This can be used to control details
        /// of how a request is sent and entertained.
        /// </summary>
        protected AldetixProperties Properties { get; private set; }
        #endregion

        /// <summary>
        /// Must be called before Process, because Send implementations read Properties, which is
        /// null until then.
        /// </summary>
        internal void SetProperties(AldetixProperties properties)
        {
            Properties = properties;
        }

        /// <summary>
        /// Send a renewal request message to a AUSkey Renewal service.
        /// </summary>
        /// <param name="data">The request message.</param>
        /// <param name="uri">The URI to send the message to.</param>
        /// <returns>The reply from the AUSkey Renewal service.</returns>
        internal string Process(string data, string uri)
        {
            // A non-virtual entry point: the library always calls through here, and subclasses
            // change behaviour only by overriding Send.
            return Send(data, uri);
        }

        /// <summary>
        /// The overidable function that sends the request to the AUSkey Renewal web services and obtains its reply.
        /// </summary>
        /// <param name="data">The request message.</param>
        /// <param name="uri">The URI to send the message to.</param>
        /// <returns>The reply from the AUSkey Renewal service.</returns>
        protected abstract string Send(string data, string uri);
    }
}
