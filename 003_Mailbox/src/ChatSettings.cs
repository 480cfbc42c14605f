using System;
using System.Linq;
using utilities;

namespace Mailbox
{
    // Class for Mailbox to store and ready Chat Continuity Parameters and to return copies to request. Used by Proxy Broker to set Chat Parameters.
    public class ChatSettings
    {
        public String ChatContinuityToken;
        public String ChatSpecURL;

        public ChatSettings(String ChatContinuityToken, String ChatSpecURL)
        {
            this.ChatContinuityToken = ChatContinuityToken;
            this.ChatSpecURL = ChatSpecURL;
        }

        /// <summary>
        /// Null and empty count as the same value for both fields. Example: (null, "u") equals ("",
        /// "u") but not ("", "v"). A non-empty field must match exactly and case-sensitively.
        /// </summary>
        public override bool Equals(Object obj)
        {
            bool result = false;
            if (null != obj)
            {
                ChatSettings other = obj as ChatSettings;
                if (null != other)
                {
                    // Check for nulls ChatContinuityToken parameter.
                    if (!string.IsNullOrEmpty(ChatContinuityToken))
                    {
                        result = string.Equals(this.ChatContinuityToken, other.ChatContinuityToken);
                    }
                    else if (null != other && string.IsNullOrEmpty(other.ChatContinuityToken))
                    {
                        result = true;
                    }

                    // Check for nulls ChatSpecURL parameter.
                    if(result)
                    {
                        if (String.IsNullOrEmpty(ChatSpecURL))
                        {  
                          // <null, other.ChatSpecURL not null, check other.ChatSpecURL string whether or not empty. 
                            if (!string.IsNullOrEmpty(other.ChatSpecURL))
                            {
                                result = false;
                            }
                            // Else it will retain value of true from ChatContinuityToken compare,89B functions only write this string in Non-empty entries.
                        }
                        else
                        { 
                            // ChatSpecURL not null, so just use built in comparison. <null, other. would be false;
                            result = ChatSpecURL.Equals(other.ChatSpecURL);
                        }
                    }
                }
            }

            return result;
        }

        public override int GetHashCode()
        {
            // Null and empty hash to 0, which keeps this in line with Equals treating them as
            // equal. When both fields hold the same text, the XOR cancels to 0.
            return (string.IsNullOrEmpty(ChatContinuityToken) ? 0 : ChatContinuityToken.GetHashCode())
                ^ (string.IsNullOrEmpty(ChatSpecURL) ? 0 : ChatSpecURL.GetHashCode());
        }
    }
}
