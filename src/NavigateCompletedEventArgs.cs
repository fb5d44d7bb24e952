using System;
using System.ComponentModel;

namespace Atom.Web
{
    /// <summary>
    /// Provides the data for the NavigateCompleted event.
    /// </summary>
    public class NavigateCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Carries the page data gathered by the asynchronous read, so handlers can use it without
        /// the browser's own ResponseInfo.
        /// </summary>
        private readonly ResponseInfo responseInfo;

        /// <summary>
        /// Initializes a new instance of the <see cref="NavigateCompletedEventArgs"/> class.
        /// </summary>
        /// <param name="error">The error that occurred, if any.</param>
        /// <param name="cancelled">Whether the navigation was cancelled.</param>
        /// <param name="userState">The user state.</param>
        /// <param name="responseInfo">The response info from the captured navigation.</param>
        public NavigateCompletedEventArgs(Exception error, bool cancelled, object userState, ResponseInfo responseInfo) : base(error, cancelled, userState)
        {
            // May be null when error or cancelled is set; handlers should check Error first.
            this.responseInfo = responseInfo;
        }

        /// <summary>
        /// Gets the response info from the captured navigation.
        /// </summary>
        /// <value>The response info from the captured navigation.</value>
        public ResponseInfo ResponseInfo
        {
            get { return responseInfo; }
        }
    }
}
