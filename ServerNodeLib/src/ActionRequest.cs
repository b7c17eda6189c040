/*
 * Holds an action type and a single string key/value payload as a serializable data contract. The
 * constructors chain: the parameterless one gives NoAction, and the one-argument one fills both
 * payload strings with String.Empty.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;


namespace ServerNodeLib {
    [DataContract]
    public class ActionRequest {
        public ActionRequest() : this(ActionRequestType.NoAction) {
        }
        
        public ActionRequest(ActionRequestType actionType) : this(actionType, String.Empty, String.Empty) {
        }

        /// <summary>
        /// Payload strings are stored as passed, so null arguments stay null.
        /// </summary>
        public ActionRequest(ActionRequestType actionType, String payloadKey, String payloadValue) {
            this.ActionType = actionType;
            this.payloadValue = payloadValue;
            this.payloadKey = payloadKey;
        }

        /// <summary>
        /// DefaultValue is metadata only, so new instances take their type from the constructors,
        /// which default to NoAction rather than Error.
        /// </summary>
        [DataMember, DefaultValue(ActionRequestType.Error)]
        public ActionRequestType ActionType {
            get { return myActionType; }
            set { myActionType = value; }
        }

        [DataMember, DefaultValue("")]
        public String PayloadValue {
            get { return payloadValue; }
            set { payloadValue = value; }
        }

        [DataMember, DefaultValue("")]
        public String PayloadKey {
            get { return payloadKey; }
            set { payloadKey = value; }
        }

        // Helper to get a nice string out of this object
        public override String ToString() {
            // Only the action type is printed, so requests that differ only in payload print
            // alike.
            return ActionType.ToString();
        }

        #region Data

        ActionRequestType myActionType;

        String payloadValue;
        String payloadKey;

        #endregion
    } // class ActionRequest
}
