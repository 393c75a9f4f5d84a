using System;
using prineTia.Framework;

namespace prineTia.Translator.Maglumi800
{   /// <summary>
    /// Defines the methods that are used to act on the resource unit
    /// object
    /// </summary>
    public interface IMaglumiCallBack
    {
        Guid ProvideResourceUid();                         // Used to get the resource guid 
        void OnMessageReceived(xAstmStorage storage_);  // Called by the Translator when a complete message is received
        void OnCompleteMessageSent();                    // Called by the Translator when a complete message is sent
        void OnMesageError(eMessageStatus status_, string msg_);     // Called by the Translator when there is a message reception error
        void OnResponseError(eMessageStatus status_, string msg_); // Called by the Translator when there is an error in page response
        void OnLineStateChange(eMessageStatus status_);     // Called by the Translator when there is a status change on the line 
        /// <summary>
        /// Receives the control character the analyzer answered with.
        /// </summary>
        void OnOrderResponse(eAstmControlChar value_);
    }
}
